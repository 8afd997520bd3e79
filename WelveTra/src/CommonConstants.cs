/*
 * Windows CSIDL numbers for the per-user and all-users Startup and Start Menu Programs folders.
 */
namespace WelveTra
{
    public class CommonConstants
    {
        public const int CSIDL_STARTUP = 7; // Startup
        public const int CSIDL_COMMON_STARTUP = 24; // All Users / Startup
        public const int CSIDL_PROGRAMS = 2; // Start Menu\Programs
        public const int CSIDL_COMMON_PROGRAMS = 23; // All Users\Start Menu\Programs
    }
}
