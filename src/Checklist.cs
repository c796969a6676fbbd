/*
 * The in-game checklist shown on the Checklist tab and counted by the self-test: the detected
 * hardware profile builds it, tailored to the GPU, display and game found.
 */
namespace CodMaxFps
{
    static class Checklist
    {
        public static string Text()
        {
            return HardwareProfile.Current.BuildChecklist();
        }
    }
}
