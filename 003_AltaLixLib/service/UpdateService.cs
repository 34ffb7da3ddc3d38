using System.ServiceProcess;

namespace AltaLixLib
{
    /// <summary>
    /// The Windows service that hosts the update service for as long as the machine runs.
    /// </summary>
    public class UpdateService : ServiceBase
    {
        public UpdateService()
        {
            ServiceName = "AltaLix";
        }

        protected override void OnStart(string[] args)
        {
            new Service().Start();
        }

        static void Main()
        {
            Run(new UpdateService());
        }
    }
}
