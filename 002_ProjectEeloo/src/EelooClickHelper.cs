using UnityEngine;

namespace ProjectEeloo
{
    // A quick right-click on one of the two Eeloo parts opens its part action
    // window on the next frame. A long press or a right-drag is left to the
    // game.

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class EelooClickHelper : MonoBehaviour
    {
        /// <summary>
        /// Presses shorter than this are left to the game's own tap handling. Only releases between
        /// 0.2 and 0.6 s are taken here.
        /// </summary>
        private const float StockTapSeconds = 0.2f;
        private const float MaxTapSeconds = 0.6f;
        /// <summary>
        /// Compared squared: a move of more than 6 px (36 squared) counts as a drag.
        /// </summary>
        private const float MaxMovePx = 6f;

        private float downTime;
        private Vector3 downPosition;
        private Part pending;

        private void Update()
        {
            // The window opens one frame after the release. pending is cleared whether or not it
            // opened.
            if (pending != null)
            {
                UIPartActionController controller = UIPartActionController.Instance;
                // The part may have been destroyed since the release.
                if (controller != null && pending.State != PartStates.DEAD)
                {
                    // Only when the part's window is not already open.
                    UIPartActionWindow window = controller.GetItem(pending, false);
                    if (window == null) controller.SpawnPartActionWindow(pending);
                }
                pending = null;
            }

            if (Input.GetMouseButtonDown(1))
            {
                // Real time, so pausing or time warp does not change what counts as a quick press.
                downTime = Time.realtimeSinceStartup;
                downPosition = Input.mousePosition;
            }
            if (!Input.GetMouseButtonUp(1)) return;

            float held = Time.realtimeSinceStartup - downTime;
            if (held < StockTapSeconds || held > MaxTapSeconds) return;
            // A drag is the player swinging the camera.
            if ((Input.mousePosition - downPosition).sqrMagnitude > MaxMovePx * MaxMovePx) return;

            Part hovered = Mouse.HoveredPart;
            if (hovered == null || !IsEelooPart(hovered)) return;
            pending = hovered;
        }

        private static bool IsEelooPart(Part p)
        {
            return p.partInfo != null
                && (p.partInfo.name == "projectPlutoSLAM" || p.partInfo.name == "projectPlutoLaunchPad");
        }
    }
}
