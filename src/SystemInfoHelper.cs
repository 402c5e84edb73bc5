using System.Net.NetworkInformation;
using System;
using System.Text;
using UnityEngine;


/// <summary>
/// Util class to get detailed device specific information for debugging purpose.
/// </summary>
public static class SystemInfoHelper
{
    public static string GetDeviceUniqueID()
    {
        StringBuilder sb = new StringBuilder();

        // Get unique device identifier from Unity.
        sb.Append(SystemInfo.deviceUniqueIdentifier);
        sb.Append("-");

        // Add device host name or hostname.
        sb.Append(GetMachineName());
        sb.Append("-");

        // Finally add the mac address as third parameter at the end of device unique identifier.
        sb.Append(GetMacAddress());

        return sb.ToString();
    }

    public static string GetMachineName()
    {
        try
        {
#if UNITY_ANDROID && !UNITY_EDITOR
        return SystemInfo.deviceModel;  // Android doesn't have Environment access
#else
            return System.Environment.MachineName;
#endif
        }
        catch
        {
            return "unknown";
        }
    }

    public static string GetMacAddress()
    {
        try
        {
#if UNITY_ANDROID && !UNITY_EDITOR
        return "android-no-mac"; // Mac address not available on Android
#else
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
#endif
        }
        catch {}

        return "unknown";
    }

    public static string GetSystemSummary()
    {
        return $"OS: {SystemInfo.operatingSystem} | " +
               $"CPU: {SystemInfo.processorType} | " +
               $"GPU: {SystemInfo.graphicsDeviceName} | " +
               $"RAM: {SystemInfo.systemMemorySize}MB";
    }
}
