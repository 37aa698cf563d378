/*
 * Parses the program arguments in one pass into a CommandlineConfiguration, then settles the
 * launch operation. Each argument is matched by name, and an option that takes a value pulls the
 * next argument through ValueOf, which moves the shared loop index past it. Help outranks
 * everything else, and a conflict or an unknown argument outranks any single operation.
 */
using System;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    /// <summary>
    /// Options, with '-' or '/', any case: -install, -uninstall, -unpack FOLDER (silent operations),
    /// -startservices, -log PATH, -? or -help. No operation opens the UI. An unknown option or two
    /// operations give Incompatible; -log or -unpack without its value throws.
    /// </summary>
    public class CommandLineManager : ICommandLineManager
    {
        public CommandlineConfiguration HandleCommandLine(string[] arguments)
        {
            // With no arguments, or with only -startservices and -log, the operation stays Ui.
            var configuration = new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Ui };
            var operationCount = 0;
            var isHelp = false;
            var isIncompatible = false;

            for (var i = 0; i < arguments.Length; i++)
            {
                var argument = arguments[i];
                // A leading '-' or '/' is dropped and the rest is lower-cased, so /Install and
                // -INSTALL match alike; a bare '-' or a word with no prefix becomes null and falls
                // to default.
                var option = argument.Length > 1 && (argument[0] == '-' || argument[0] == '/')
                    ? argument.Substring(1).ToLowerInvariant()
                    : null;

                switch (option)
                {
                    case "?":
                    case "h":
                    case "help":
                        isHelp = true;
                        break;
                    case "install":
                        configuration.LaunchOperation = CommandLineInstallOperationEnum.Install;
                        operationCount++;
                        break;
                    case "uninstall":
                        configuration.LaunchOperation = CommandLineInstallOperationEnum.Uninstall;
                        operationCount++;
                        break;
                    case "unpack":
                        configuration.LaunchOperation = CommandLineInstallOperationEnum.Unpack;
                        configuration.UnpackPath = ValueOf(arguments, ref i);
                        operationCount++;
                        break;
                    case "startservices":
                        configuration.StartServices = true;
                        break;
                    case "log":
                        configuration.LogPath = ValueOf(arguments, ref i);
                        break;
                    default:
                        isIncompatible = true;
                        break;
                }
            }

            // Example: -install -uninstall counts two operations and gives Incompatible, while
            // -install -? gives Help because help is checked first.
            if (isHelp)
                configuration.LaunchOperation = CommandLineInstallOperationEnum.Help;
            else if (isIncompatible || operationCount > 1)
                configuration.LaunchOperation = CommandLineInstallOperationEnum.Incompatible;

            return configuration;
        }

        private static string ValueOf(string[] arguments, ref int index)
        {
            // The value is the next argument taken as is, even one that starts with '-';
            // incrementing index makes the caller's loop skip that argument.
            if (index + 1 >= arguments.Length)
                throw new ArgumentException("The option " + arguments[index] + " needs a value.");
            index++;
            return arguments[index];
        }
    }
}
