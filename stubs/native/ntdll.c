/* Stand-in for Windows' ntdll.dll: RtlGetVersion reports the Windows host that the plug-ins run
   on, Windows 10 build 19041. */
typedef struct
{
    unsigned int size, major, minor, build;
} version_info;

int RtlGetVersion(version_info *info)
{
    info->major = 10;
    info->minor = 0;
    info->build = 19041;
    return 0;
}
