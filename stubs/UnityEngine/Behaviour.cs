// Stands in for the Unity engine's UnityEngine.Behaviour: a component that can be enabled or disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set {
                if (on == value) return;
                on = value;
                var mb = this as MonoBehaviour;
                if ((object)mb != null && mb.awoken && !destroyed && go.activeInHierarchy) {
                    if (value) mb.Enable(); else mb.Disable();
                }
            }
        }

        public bool isActiveAndEnabled { get { return on && (object)go != null && go.activeInHierarchy; } }
    }
}
