// Host stand-in: the input actions of Unity's Input System package (UnityEngine.InputSystem), written for this
// plug-in's build and runs; not Unity's code. The host (or a test) holds an action down with Press/Release and
// gives it a value (a look delta, say) with SetValue; ReadValue returns that value, or default when it has none.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        bool held;
        object value;
        public InputAction(string name = null) { this.name = name; }
        public string name { get; }
        public void Press() => held = true;
        public void Release() => held = false;
        public void SetValue(object v) => value = v;
        public bool IsPressed() => held;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        public override string ToString() => name ?? "<Unnamed>";
    }
}
