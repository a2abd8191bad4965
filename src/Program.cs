/*
 * Starts the application only when no previous instance has run and the driver interface
 * initialises. It then runs the WPF app on its own STA thread and frees the driver interface once
 * that thread ends.
 */
using DriverInterfaceWrapper;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using VirtualCamera.Helpers.Utilities;

namespace VirtualCamera
{
    class Program
    {
        [MTAThread]
        [DebuggerNonUserCode]
        public static void Main()
        {
            if (SystemUtility.HavePreviousInstanceExecuted())
            {
                MessageBox.Show("VirtualCamera Already Executed");
                return;
            }

            if (!DriverInterface.Init())
            {
                MessageBox.Show("Unable to init DriverInterface!");
                return;
            }

            var appThread = new Thread(() =>
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
            });
            // WPF needs an STA thread, while Main is marked MTA; Join blocks until the app exits,
            // so Free runs last.
            appThread.SetApartmentState(ApartmentState.STA);
            appThread.Start();
            appThread.Join();

            DriverInterface.Free();
        }
    }
}
