/*
 * Keeps a fallback apparatus pinned to a dock anchor until something takes it away. Attach adds or
 * reuses the component, stores the anchor and visual root, and locks the prop at once. From then
 * on LateUpdate locks it again every frame. Once ShouldRelease reports that the prop has left the
 * dock, ReleaseDock restores its physics and meshes and removes the component. While the prop is
 * docked its own meshes are hidden and the dock visual root is shown in their place.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class DockedFallbackApparatusController : MonoBehaviour
    {
        private LungProp _lungProp;
        private Transform _dockAnchor;
        private Transform _dockVisualRoot;
        private bool _released;

        public static void Attach(LungProp lungProp, Transform dockAnchor, Transform dockVisualRoot)
        {
            // Reusing an existing component means a repeated Attach replaces the stored anchor and
            // visual root instead of stacking a second controller.
            var controller = lungProp.GetComponent<DockedFallbackApparatusController>() ??
                             lungProp.gameObject.AddComponent<DockedFallbackApparatusController>();
            controller._lungProp = lungProp;
            controller._dockAnchor = dockAnchor;
            controller._dockVisualRoot = dockVisualRoot;
            controller.LockToDock();
        }

        /// <summary>
        /// LateUpdate runs after every Update in a frame, so the pose set here overrides any
        /// movement applied earlier in that frame. A lost prop or anchor removes the controller
        /// without running the release step.
        /// </summary>
        private void LateUpdate()
        {
            if (_lungProp == null || _dockAnchor == null)
            {
                Destroy(this);
                return;
            }

            if (ShouldRelease())
            {
                ReleaseDock();
                return;
            }

            LockToDock();
        }

        /// <summary>
        /// Any one condition releases the prop: it is no longer flagged docked, a player holds it,
        /// or it has been parented to something other than the anchor. A null parent on its own
        /// still counts as docked.
        /// </summary>
        private bool ShouldRelease()
        {
            if (_lungProp == null || _dockAnchor == null)
            {
                return true;
            }

            if (!_lungProp.isLungDocked)
            {
                return true;
            }

            if (_lungProp.isHeld || _lungProp.playerHeldBy != null)
            {
                return true;
            }

            if (_lungProp.parentObject != null && _lungProp.parentObject != _dockAnchor)
            {
                return true;
            }

            return false;
        }

        private void LockToDock()
        {
            if (_lungProp == null || _dockAnchor == null)
            {
                return;
            }

            _lungProp.parentObject = _dockAnchor;
            _lungProp.transform.SetPositionAndRotation(_dockAnchor.position, _dockAnchor.rotation);

            if (_lungProp.propBody != null)
            {
                // Kinematic mode with zeroed velocities stops physics from pulling the prop away
                // between re-locks.
                _lungProp.propBody.isKinematic = true;
                _lungProp.propBody.useGravity = false;
                _lungProp.propBody.velocity = Vector3.zero;
                _lungProp.propBody.angularVelocity = Vector3.zero;
            }

            _lungProp.EnableItemMeshes(false);
            if (_dockVisualRoot != null)
            {
                _dockVisualRoot.gameObject.SetActive(true);
            }
        }

        private void ReleaseDock()
        {
            if (_lungProp != null)
            {
                // Only a parent that the dock itself set is cleared, so a parent assigned by
                // something else is left in place.
                if (_lungProp.parentObject == _dockAnchor)
                {
                    _lungProp.parentObject = null;
                }

                if (_lungProp.propBody != null)
                {
                    _lungProp.propBody.isKinematic = false;
                    _lungProp.propBody.useGravity = true;
                    _lungProp.propBody.velocity = Vector3.zero;
                    _lungProp.propBody.angularVelocity = Vector3.zero;
                }

                _lungProp.EnableItemMeshes(true);
            }

            if (!_released && _dockVisualRoot != null)
            {
                _dockVisualRoot.gameObject.SetActive(false);
            }

            _released = true;
            Destroy(this);
        }
    }
}
