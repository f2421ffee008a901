using System;

namespace BelneVo.Service.InteractService
{
    /// <summary>
    /// Console host of the service: serves on the pipe named by the first argument and prints
    /// every message, until a line or the end of standard input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var serviceController = new ServiceController(args[0]))
            {
                serviceController.MessageReceived += (sender, eventArgs) => Console.WriteLine(eventArgs.Message);
                serviceController.StartService();
                Console.ReadLine();
                serviceController.StopService();
            }
        }
    }
}
