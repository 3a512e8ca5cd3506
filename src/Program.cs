/*
 * Lets only one copy of the tray application run at a time, then runs its message loop and shows
 * any exception that escapes in a message box.
 */
using System;
using System.Drawing.Drawing2D;
using System.Management;
using System.Media;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using WinDeviceInformation = Windows.Devices.Enumeration.DeviceInformation;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        bool createdNew;
        // The named mutex is held for as long as Application.Run blocks, so a second start finds
        // it taken; once the using block disposes it, a later start can create it again.
        using (var controlled = new Mutex(true, "TippdeckBluetooth", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show(Tongue.T("Tippdeck läuft schon. Das Symbol sitzt neben der Uhr, bei den ausgeblendeten Symbolen."),"Tippdeck");
                return;
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks here until the tray app's message loop ends.
                Application.Run(new TrayApp());
            }
            catch (Exception error)
            {
                MessageBox.Show(error.ToString(), "Tippdeck");
            }
        }
    }
}
