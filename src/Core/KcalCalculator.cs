using System;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>Calorie estimate from the heart rate, the body and the input in use.</summary>
    public static class KcalCalculator
    {
        /// <summary>
        /// kcal per minute: the heart-rate formulas of Keytel et al. (2005), never below the
        /// resting rate (Mifflin-St Jeor). A wheel in the foreground adds 1% per N·m of its torque,
        /// and 10% more on a dynamic rig. 0 without a reading.
        /// </summary>
        public static double PerMinute(KcalProfile profile, int heartRate, bool foreground)
        {
            if (heartRate <= 0) return 0;
            KcalProfile p = profile ?? new KcalProfile();
            bool female = p.Sex == "F";

            double kcal = female
                ? (-20.4022 + 0.4472 * heartRate - 0.1263 * p.WeightKg + 0.074 * p.Age) / 4.184
                : (-55.0969 + 0.6309 * heartRate + 0.1988 * p.WeightKg + 0.2017 * p.Age) / 4.184;
            // At a low heart rate Keytel falls under the resting rate, even below zero.
            double bmrPerDay = 10 * p.WeightKg + 6.25 * p.HeightCm - 5 * p.Age + (female ? -161 : 5);
            kcal = Math.Max(kcal, bmrPerDay / 1440.0);

            // Controller and mouse&keyboard add nothing; a game in the background is not driven.
            if (foreground && WheelBases.InputKind(p.InputId) == 0)
            {
                kcal *= 1 + 0.01 * WheelBases.MaxNmOf(p.InputId, p.CustomNm);
                if (p.DynamicRig) kcal *= 1.1;
            }
            return kcal;
        }

        /// <summary>
        /// The calories of a stored session with this profile, integrated the way
        /// <see cref="SessionRecorder"/> does while recording: each sample's rate over the step
        /// from the previous sample (clamped to 0..1 s), Pit = background, the input of the session.
        /// </summary>
        public static double SessionKcal(KcalProfile profile, SessionData data)
        {
            KcalProfile p = (profile ?? new KcalProfile()).WithInput(data.Car);
            int n = Math.Min(data.T.Count, data.Hr.Count);
            double kcal = 0;
            // The first sample adds nothing, as in the recorder.
            for (int i = 1; i < n; i++)
            {
                // A file without Pit samples counts as foreground.
                bool foreground = i >= data.Pit.Count || data.Pit[i] == 0;
                double dtSec = Math.Min(1.0, Math.Max(0f, data.T[i] - data.T[i - 1]));
                kcal += PerMinute(p, data.Hr[i], foreground) * dtSec / 60.0;
            }
            return kcal;
        }
    }
}
