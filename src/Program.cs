/*
 * Finds the directory of the running assembly and hosts NodeService from there, so the executables
 * and script resolve beside it.
 */
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Management;


public class Program
{
    private static string self
    {
        get
        {
            return typeof(Program).Assembly.Location;
        }
    }
    public static void Main(string[] args)
    {
        var dir = System.IO.Path.GetDirectoryName(self);

        var service = new NodeService(dir);

        ServiceBase.Run(service);

    }
}
