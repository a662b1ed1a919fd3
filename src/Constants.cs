/// <summary>
/// Relative paths that are resolved against the service directory.
/// </summary>
public static class Constants
{
    public const string relativeJsFilePath = ".\\service.js";
    public const string relativeNodeExePath32 = ".\\node_x86.exe";
    public const string relativeNodeExePath64 = ".\\node_x64.exe";
}
