using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// Shows the oar and the drum that CrewRig poses, from plain primitives. It runs after
    /// CrewRig's LateUpdate and reads that frame's outputs; whatever is off is hidden.
    /// </summary>
    [DefaultExecutionOrder(30001)]
    public class CrewOarView : MonoBehaviour
    {
        private const float Inboard = 1.2f, BladeLen = 0.9f;
        private CrewRig _rig;
        private Transform _shaft, _blade, _collar, _drum;

        private void Awake() { _rig = GetComponent<CrewRig>(); }

        private void LateUpdate()
        {
            bool oar = _rig != null && _rig.OarOn && Cfg.ShowOars.Value;
            Show(ref _shaft, "DS_OarShaft", PrimitiveType.Cube, oar);
            Show(ref _blade, "DS_OarBlade", PrimitiveType.Cube, oar);
            Show(ref _collar, "DS_Oarlock", PrimitiveType.Cylinder, oar && _rig.HasPort);
            Show(ref _drum, "DS_Drum", PrimitiveType.Cylinder, _rig != null && _rig.DrumOn);
            if (oar)
            {
                // The shaft runs from the handle, inboard of the pivot, out to the blade's tip; a
                // loaded oar's blade turns flatter against the water.
                float outboard = Cfg.OarOutboard.Value;
                Quaternion rot = Quaternion.LookRotation(_rig.AxisW, Vector3.up);
                _shaft.SetPositionAndRotation(_rig.PivotW + _rig.AxisW * ((outboard - Inboard) * 0.5f), rot);
                _shaft.localScale = new Vector3(0.06f, 0.06f, outboard + Inboard);
                _blade.SetPositionAndRotation(_rig.PivotW + _rig.AxisW * (outboard - BladeLen * 0.5f),
                                              rot * Quaternion.AngleAxis((_rig.HandleIsRight ? 1f : -1f) * 20f * _rig.Load, Vector3.forward));
                _blade.localScale = new Vector3(0.03f, 0.2f, BladeLen);
                if (_rig.HasPort) { _collar.position = _rig.PortW; _collar.localScale = new Vector3(0.12f, 0.05f, 0.12f); }
            }
            if (_drum != null && _rig.DrumOn)
            {
                // The skin swells a little on each hit.
                _drum.SetPositionAndRotation(_rig.DrumW, _rig.DrumFr);
                _drum.localScale = new Vector3(0.55f, 0.2f, 0.55f) * (1f + 0.05f * _rig.DrumPop);
            }
        }

        /// <summary>
        /// Makes the part on first use, without a collider so it never blocks the hull's raycasts,
        /// and shows or hides it.
        /// </summary>
        private void Show(ref Transform part, string name, PrimitiveType type, bool on)
        {
            if (part == null && on)
            {
                GameObject go = GameObject.CreatePrimitive(type);
                go.name = name;
                Destroy(go.GetComponent<Collider>());
                part = go.transform;
            }
            if (part != null && part.gameObject.activeSelf != on) part.gameObject.SetActive(on);
        }

        private void OnDestroy()
        {
            if (_shaft != null) Destroy(_shaft.gameObject);
            if (_blade != null) Destroy(_blade.gameObject);
            if (_collar != null) Destroy(_collar.gameObject);
            if (_drum != null) Destroy(_drum.gameObject);
        }
    }
}
