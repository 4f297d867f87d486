/*
 * Sets up logging and reads file names, read period, agent path and INI path from positional
 * arguments. The INI UpdatePeriod then overrides the read period. It constructs an XmlServer with
 * these settings and starts the agent executable hidden, with the argument run.
 */
using System;
using System.Diagnostics;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
// ReSharper disable LocalizableElement

namespace MCAdapter
{
    public class Adapter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Adapter));
        private static Process agent = new Process();

        private static string currentDataFile = "Current.xml";
        private static string devicesFile = "Devices.xml";
        private static int pingPeriod = 1000;
        private static int readPeriod = 500;
        private static string agentPath = "MCAgent.exe";
        private static string iniPath = "McAdapter.ini";

        public static void Main(string[] args)
        {
            SetupLog4Net();
            // The positional order is current file, devices file, read period, agent path, INI
            // path. A non-numeric third argument makes Convert.ToInt32 throw and stops startup.
            if (args.Length >= 1) currentDataFile = args[0];
            if (args.Length >= 2) devicesFile = args[1];
            if (args.Length >= 3) readPeriod = Convert.ToInt32(args[2]);
            if (args.Length >= 4) agentPath = args[3];
            if (args.Length >= 5) iniPath = args[4];
            
            log.Debug($"Reading {iniPath}");
            // A successful INI read replaces the read period even when one was given on the
            // command line. On failure the previous value stands.
            if (ConfigurationIniReader.ReadConfigurationIni(iniPath, out int rp))
            {
                readPeriod = rp;
            }

            log.Info($"Starting with these parameters: ReadPeriod: {readPeriod}, " +
                     $"Current: {currentDataFile}, Devices: {devicesFile}, Agent: {agentPath}");

            // This is only a warning; a second agent is still started below.
            if (Process.GetProcessesByName("MCAgent").Length > 0)
                log.Warn("MCAgent.exe already running!");

            new XmlServer(currentDataFile, devicesFile, pingPeriod, readPeriod);

            //commands for MCAgent
            agent.StartInfo.FileName = agentPath;
            agent.StartInfo.Arguments = "run";
            agent.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            agent.Start();
        }

        /// <summary>
        /// The root level Debug sends every message to the console, while the file appender keeps
        /// only Info and above in MCAdapter.log, rolling at 10MB with one backup. ActivateOptions
        /// runs after each component's properties are set so that those settings take effect.
        /// </summary>
        private static void SetupLog4Net()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            // Log pattern
            var patternLayout = new PatternLayout {ConversionPattern = "[%date][%-5level] %logger: %message%newline"};
            patternLayout.ActivateOptions();

            // File logger
            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = "./MCAdapter.log";
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 1;
            roller.MaximumFileSize = "10MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.Threshold = Level.Info;
            roller.ActivateOptions();

            // Console logger
            var consoleAppender = new ConsoleAppender {Layout = patternLayout, Target = "Console.Out"};
            consoleAppender.ActivateOptions();

            hierarchy.Root.AddAppender(roller);
            hierarchy.Root.AddAppender(consoleAppender);
            hierarchy.Root.Level = Level.Debug;
            hierarchy.Configured = true;
        }
    }
}
