using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    /// <summary>
    /// Holds the face action units of the last tracked frame, read from the platform.
    /// </summary>
    class ActionUnitManager
    {
        internal class ActionUnit
        {
            /// <summary>
            /// The unit's value clamped to 0..1; 0 for a unit the tracker doesn't use.
            /// </summary>
            public float normalizedValue;
        }

        private ActionUnit[] m_ActionUnits;
        private float[] m_Values;

        /// <summary>
        /// Null until the first Refresh.
        /// </summary>
        public ActionUnit[] actionUnits => m_ActionUnits;

        public void Refresh()
        {
            var count = FaceTracker.platform.GetActionUnitCount();
            if (m_ActionUnits == null || m_ActionUnits.Length != count)
            {
                m_ActionUnits = new ActionUnit[count];
                for (var i = 0; i < count; i++)
                    m_ActionUnits[i] = new ActionUnit();
                m_Values = new float[count];
            }

            FaceTracker.platform.GetActionUnitValues(m_Values);
            for (var i = 0; i < count; i++)
                m_ActionUnits[i].normalizedValue = FaceTracker.platform.GetActionUnitUsed(i) ? Mathf.Clamp01(m_Values[i]) : 0f;
        }

        public void Reset()
        {
            if (m_ActionUnits == null)
                return;
            foreach (var actionUnit in m_ActionUnits)
                actionUnit.normalizedValue = 0f;
        }
    }
}
