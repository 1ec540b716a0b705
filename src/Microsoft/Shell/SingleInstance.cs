namespace Microsoft.Shell
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Lets only one instance run: the first holds a named mutex and offers an IPC service, a
    /// later start sends its arguments through it to the first one's SignalExternalCommandLineArgs.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ServiceName = "SingleInstanceService";
        private static Mutex singleInstanceMutex;
        private static IpcServerChannel channel;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);

            if (firstInstance)
            {
                IDictionary properties = new Hashtable();
                properties["name"] = applicationIdentifier;
                properties["portName"] = applicationIdentifier;
                properties["exclusiveAddressUse"] = "false";
                BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                channel = new IpcServerChannel(properties, provider);
                ChannelServices.RegisterChannel(channel, true);
                RemotingServices.Marshal(new SingleInstanceService(), ServiceName);
            }
            else
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), true);
                SingleInstanceService service = (SingleInstanceService)RemotingServices.Connect(
                    typeof(SingleInstanceService), "ipc://" + applicationIdentifier + "/" + ServiceName);
                service.SignalFirstInstance(Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        public static void Cleanup()
        {
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
            singleInstanceMutex.Close();
        }

        private class SingleInstanceService : MarshalByRefObject
        {
            public void SignalFirstInstance(string[] args)
            {
                // Runs on a remoting thread; the application is reached on its own dispatcher.
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    ((TApplication)Application.Current).SignalExternalCommandLineArgs(new List<string>(args))));
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
