using UnityEngine;

namespace FFSPeak;

public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    // Static variable to hold the instance
    private static T instance;

    private bool isInitialized;

    private static bool applicationIsQuitting = false;

    private static readonly object @lock = new object();

    // Lazy-loaded singleton property
    public static T Instance
    {
        get
        {
            if (applicationIsQuitting)
            {
                return null;
            }

            lock (@lock)
            {
                if (instance == null)
                {
                    // Try to find an existing instance in the scene
                    instance = FindFirstObjectByType<T>();

                    // If not found, create a new GameObject and attach the component
                    if (instance == null)
                    {
                        GameObject singletonObject = new GameObject(typeof(T).Name);
                        instance = singletonObject.AddComponent<T>();
                        DontDestroyOnLoad(singletonObject); // Optional: make it persist between scenes
                        if (instance.isInitialized == false)
                        {
                            instance.Initialize();
                            instance.isInitialized = true;
                        }
                    }
                }
                return instance;
            }
        }
    }

    // Ensure there's only one instance of the singleton
    protected virtual void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject); // Destroy duplicate instances
        }
        else
        {
            instance = (T)this; // Cast `this` to T
            DontDestroyOnLoad(gameObject); // Optional: make it persist between scenes
            if (instance == this && isInitialized == false)
            {
                Initialize();
                isInitialized = true;
            }
        }
    }

    protected virtual void Initialize()
    {
        // Default initialization or override in derived classes
    }

    protected virtual void OnApplicationQuit()
    {
        // Mark as quitting to prevent creating new instances during shutdown
        applicationIsQuitting = true;
    }

    protected virtual void OnDestroy()
    {
        // Clear the singleton instance to allow garbage collection and prevent stale references
        if (instance == this)
        {
            instance = null;
        }
    }
}
