/*
 * Shows `intactPanel` or `brokenPanel` to match the assigned lamp's broken state, refreshing on
 * each `StateChanged` event while this component is enabled.
 */
using UnityEngine;

namespace SyteVex.Monster.Demo
{
    [DisallowMultipleComponent]
    public sealed class LampDemoView : MonoBehaviour
    {
        [SerializeField] LampTarget lamp;
        [SerializeField] GameObject intactPanel;
        [SerializeField] GameObject brokenPanel;

        void OnEnable()
        {
            if (lamp == null)
                return;
            lamp.StateChanged += Refresh;
            // The initial refresh syncs the panels to the lamp's current state without waiting for
            // its next change.
            Refresh(lamp);
        }

        void OnDisable()
        {
            if (lamp != null)
                lamp.StateChanged -= Refresh;
        }

        void Refresh(LampTarget target)
        {
            intactPanel.SetActive(!target.IsBroken);
            brokenPanel.SetActive(target.IsBroken);
        }
    }
}
