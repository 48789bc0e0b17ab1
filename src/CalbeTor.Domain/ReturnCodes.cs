/*
 * Integer status codes: 0 for success and 1 for general failure, then one decade per area, with 2x
 * for install, 3x for uninstall, 4x for settings and 5x for instance lookup and state.
 */
namespace CalbeTor.Domain
{
    public static class ReturnCodes
    {
        public const int SUCCESS = 0;
        public const int FAIL = 1;

        public const int INSTALL_FAILED = 21;
        public const int INSTALL_DUP_INSTANCE = 22;

        public const int UNINSTALL_FAILED = 31;
        public const int UNINSTALL_NOTFOUND = 32;

        public const int SETTINGS_INVALID_PATH = 41;
        

        public const int INSTANCE_NOTFOUND = 51;
        public const int INSTANCE_RUNNING = 52;
        public const int INSTANCE_STOPPED = 53;

    }
   


}
