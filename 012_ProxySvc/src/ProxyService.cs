/*
 * Links ProxyController to the service lifecycle. OnStart creates a new controller and starts it,
 * and OnStop stops it only if one was created. Start failures are logged and then rethrown, so the
 * start fails.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using ProxyCtrl;
using LoggerLib;

namespace ProxySvc
{
    public class ProxyService : ServiceBase
    {
        /// <summary>
        /// Stays null until OnStart assigns it, which is why OnStop checks for null.
        /// </summary>
        private ProxyController controller;
        private IContainer components;

        public ProxyService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                controller = new ProxyController();
                controller.StartProxy();
            }
            catch(Exception ex)
            {
                Logger.LOG("Unhandled exception: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        protected override void OnStop()
        {
            if (controller != null) controller.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the container only on an explicit Dispose, not when called from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs from the constructor, so the service name is set before ServiceBase.Run receives
        /// the service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
