using System;
using System.Globalization;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// The body and rig values the calorie estimate needs. The defaults are those of a new
    /// installation, so a recorder without a profile still counts.
    /// </summary>
    public sealed class KcalProfile
    {
        /// <summary>"M" or "F".</summary>
        public string Sex { get; set; } = "M";
        public int Age { get; set; } = 35;
        public double WeightKg { get; set; } = 75;
        public int HeightCm { get; set; } = 175;
        /// <summary>Input id of <see cref="WheelBases"/>.</summary>
        public string InputId { get; set; } = WheelBases.DefaultId;
        /// <summary>Torque of the "custom" wheel base, N·m.</summary>
        public double CustomNm { get; set; } = 10;
        public bool DynamicRig { get; set; }

        public static KcalProfile FromSettings(ApexWatchSettings settings)
        {
            return new KcalProfile
            {
                Sex = settings.KcalSex,
                Age = settings.KcalAge,
                WeightKg = settings.KcalWeightKg,
                HeightCm = settings.KcalHeightCm,
                InputId = settings.KcalWheelBase,
                CustomNm = settings.KcalCustomNm,
                DynamicRig = settings.KcalDynamicRig,
            };
        }

        /// <summary>
        /// The same profile with another input, for a session recorded with that input.
        /// </summary>
        public KcalProfile WithInput(string inputId)
        {
            KcalProfile p = (KcalProfile)MemberwiseClone();
            p.InputId = inputId ?? "";
            return p;
        }

        /// <summary>
        /// Short text stored with each session and calorie entry, in the invariant culture so it
        /// reads the same whatever the language. For example "M 35y 75kg 175cm, custom 12Nm, dynamic rig".
        /// </summary>
        public string Summary
        {
            get
            {
                string input = InputId ?? "";
                bool wheel = WheelBases.InputKind(input) == 0;
                // Only the custom base has its torque here; a catalogue id already names it.
                if (wheel && WheelBases.Find(input).IsCustom)
                    input += " " + CustomNm.ToString("0.#", CultureInfo.InvariantCulture) + "Nm";
                // The rig only counts with a wheel, so it is only named with one.
                if (wheel && DynamicRig) input += ", dynamic rig";
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}y {2:0.#}kg {3}cm, {4}",
                    Sex, Age, WeightKg, HeightCm, input);
            }
        }
    }
}
