/*
 * Identifies the headset from device and model strings, then derives default recording settings
 * from it. Identify tries the device codename first and falls back to substring matches on the
 * model name. AutoResolution picks a resolution per model, and AutoFrameRate compares that
 * resolution's pixel count against per-model budgets to choose the highest frame rate that fits.
 * Describe turns the model into display text.
 */
namespace BonelabCinematicCamera.Core
{
    public static class HeadsetProfile
    {
        public static HeadsetModel Identify(string model, string device)
        {
            // Both inputs go through Normalise, so matching is case-insensitive, ignores
            // surrounding whitespace and treats null as empty.
            string codename = Normalise(device);

            // An exact codename match wins over whatever the model string says.
            switch (codename)
            {
                case "hollywood":
                case "miramar":
                    return HeadsetModel.Quest2;

                case "seacliff":
                    return HeadsetModel.QuestPro;

                case "eureka":
                    return HeadsetModel.Quest3;

                case "panther":
                    return HeadsetModel.Quest3S;

                case "monterey":
                    return HeadsetModel.Quest1;

                default:
                    break;
            }

            string modelName = Normalise(model);
            if (modelName.Length == 0)
            {
                return HeadsetModel.Unknown;
            }

            // Order matters: "quest 3s" contains "quest 3", so this check has to come before the
            // plain 3 check or those devices would be reported as the non-S model.
            if (modelName.Contains("quest 3s") || modelName.Contains("quest3s"))
            {
                return HeadsetModel.Quest3S;
            }

            if (modelName.Contains("quest pro") || modelName.Contains("questpro"))
            {
                return HeadsetModel.QuestPro;
            }

            if (modelName.Contains("quest 3") || modelName.Contains("quest3"))
            {
                return HeadsetModel.Quest3;
            }

            if (modelName.Contains("quest 2") || modelName.Contains("quest2")
                || modelName.Contains("oculus quest 2") || modelName.Contains("meta quest 2"))
            {
                return HeadsetModel.Quest2;
            }

            // The bare "oculus quest" test also matches "oculus quest 2", but it is only reached
            // after the 2 checks above have already returned for such names.
            if (modelName.Contains("quest 1") || modelName.Contains("quest1")
                || modelName.Contains("oculus quest"))
            {
                return HeadsetModel.Quest1;
            }

            return HeadsetModel.Unknown;
        }

        public static VideoResolution AutoResolution(HeadsetModel headset)
        {
            switch (headset)
            {
                case HeadsetModel.Quest3:
                    return VideoResolution.Res1080p;

                case HeadsetModel.Quest3S:
                    return VideoResolution.Res540p;

                case HeadsetModel.QuestPro:
                    return VideoResolution.Res720p;

                case HeadsetModel.Quest2:
                    return VideoResolution.Res540p;

                // Unrecognised models share the smallest choice used here.
                default:
                    return VideoResolution.Res540p;
            }
        }

        public static VideoFrameRate AutoFrameRate(HeadsetModel headset, VideoResolution resolution)
        {
            // Item1 and Item2 are multiplied as long so the product cannot overflow int.
            var dimensions = VideoProfile.Dimensions(resolution);
            long pixels = (long)dimensions.Item1 * (long)dimensions.Item2;

            long budget60 = PixelBudgetAt60Fps(headset);
            // A zero budget means the model is never offered 60 fps. Example: a 1280 by 720 frame
            // is 921,600 pixels, which fits the Quest3 60 fps budget exactly, so that model gets
            // Fps60.
            if (budget60 > 0L && pixels <= budget60)
            {
                return VideoFrameRate.Fps60;
            }

            long budget30 = PixelBudgetAt30Fps(headset);
            if (pixels <= budget30)
            {
                return VideoFrameRate.Fps30;
            }

            // Frames larger than even the 30 fps budget fall back to the lowest rate.
            return VideoFrameRate.Fps24;
        }

        private static long PixelBudgetAt60Fps(HeadsetModel headset)
        {
            switch (headset)
            {
                case HeadsetModel.Quest3:
                    return 921600L;

                case HeadsetModel.Quest3S:
                    return 518400L;

                // Models without an entry here return zero, which AutoFrameRate reads as having no
                // 60 fps budget.
                default:
                    return 0L;
            }
        }

        private static long PixelBudgetAt30Fps(HeadsetModel headset)
        {
            switch (headset)
            {
                case HeadsetModel.Quest3:
                    return 2073600L;

                case HeadsetModel.Quest3S:
                    return 921600L;

                case HeadsetModel.QuestPro:
                    return 921600L;

                case HeadsetModel.Quest2:
                    return 518400L;

                // Unknown and unlisted models share the smallest 30 fps budget.
                default:
                    return 518400L;
            }
        }

        public static string Describe(HeadsetModel headset)
        {
            switch (headset)
            {
                case HeadsetModel.Quest1: return "Quest 1";
                case HeadsetModel.Quest2: return "Quest 2";
                case HeadsetModel.Quest3: return "Quest 3";
                case HeadsetModel.Quest3S: return "Quest 3S";
                case HeadsetModel.QuestPro: return "Quest Pro";
                default: return "unrecognised headset";
            }
        }

        private static string Normalise(string value)
        {
            // Null or empty becomes empty, so callers can use Length and Contains without null
            // checks.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }
    }
}
