/*
 * Runs late in each frame's LateUpdate, applying the plugin instance's camera when one exists,
 * then calling IntroLate.
 */
using UnityEngine;

namespace DifferentStrokes
{
    [DefaultExecutionOrder(int.MaxValue - 20)]
    internal class CamApply : MonoBehaviour
    {
        private void LateUpdate()
        {
            if (DifferentStrokesPlugin.Inst != null) DifferentStrokesPlugin.Inst.ApplyCam();
            DifferentStrokesPlugin.IntroLate();
        }
    }
}
