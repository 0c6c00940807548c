// Host stand-in: the voice chat components (Photon.Voice.Unity.Recorder, Photon.Voice.PUN.PunVoiceClient). No sound is
// recorded or sent; the recorder only keeps which voice client it is bound to. Plain code written for this plug-in's runs.
namespace Photon.Voice.Unity
{
    public class Recorder : UnityEngine.MonoBehaviour
    {
        PUN.PunVoiceClient client;

        public bool IsInitialized => client != null;

        void Start() { if (client == null) client = PUN.PunVoiceClient.Instance; }

        void Deinit(PUN.PunVoiceClient voiceClient) { if (voiceClient == null || voiceClient == client) client = null; }
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : UnityEngine.MonoBehaviour
    {
        static PunVoiceClient instance;

        public static PunVoiceClient Instance
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindFirstObjectByType<PunVoiceClient>();
                if (instance == null) instance = new UnityEngine.GameObject("PunVoiceClient").AddComponent<PunVoiceClient>();
                return instance;
            }
        }
    }
}
