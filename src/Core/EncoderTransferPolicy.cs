/*
 * Fixed policy for moving encoder data: both pointer-write switches are hard-wired off, and the
 * bulk path is picked only when bulk transfer and address access are both available, otherwise the
 * array path.
 */
namespace BonelabCinematicCamera.Core
{
    public static class EncoderTransferPolicy
    {
        public static bool AllowCodecPointerWrites { get { return false; } }

        public static bool AllowAudioPointerWrites { get { return false; } }

        public static EncoderTransferPath Choose(bool bulkTransferAvailable, bool addressAccessAvailable)
        {
            return bulkTransferAvailable && addressAccessAvailable
                ? EncoderTransferPath.SafeBulk
                : EncoderTransferPath.JavaArray;
        }

        public static string Describe(EncoderTransferPath path)
        {
            return path == EncoderTransferPath.SafeBulk ? "safe-bulk" : "java-array";
        }
    }
}
