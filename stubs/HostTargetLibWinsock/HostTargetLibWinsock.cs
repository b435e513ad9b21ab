// Stand-in, for the build only until 004 (HostTargetLib) joins it, for the two static calls that
// ProgrammerPstx makes on HostTargetLib. ProgLib.csproj compiles this file only while
// 004_DRAVEVIONordeNo/HostTargetLib.csproj does not exist; once it does, ProgLib references it and
// this file is to be deleted. Sockets need no set-up under Mono.
namespace DRAVEVIO.NordeNo
{
    static class HostTargetLib
    {
        public static bool InitializeWinsock()
        {
            return true;
        }

        public static bool DeinitializeWinsock()
        {
            return true;
        }
    }
}
