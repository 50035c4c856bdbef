using System;
using UnityEngine;

namespace Attrition
{
    /// <summary>
    /// Lives on the input shield's root and calls Tick every frame; Plugin points Tick at
    /// RefreshInputShield.
    /// </summary>
    internal sealed class AttritionInputShieldDriver : MonoBehaviour
    {
        public Action Tick;

        private void Update()
        {
            Tick?.Invoke();
        }
    }
}
