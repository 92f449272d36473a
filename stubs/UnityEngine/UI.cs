// Stand-in for Unity's UI components: not Unity; a Text prints what the screen would show.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        private string shown = "";

        public string text
        {
            get { return shown; }
            set
            {
                if (value == shown) return;
                shown = value;
                Debug.Log(gameObject.name + ": " + value);
            }
        }
    }

    public class InputField : Component
    {
        public string text = "";
    }

    public class Toggle : Component
    {
        public bool isOn;
    }
}
