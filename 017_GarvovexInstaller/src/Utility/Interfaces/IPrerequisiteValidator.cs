/*
 * Checks run before an update: other processes that must be closed, and the state of named
 * services; each returns messages.
 */
using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IPrerequisiteValidator
    {
        List<ValidationMessageEntity> DetectRiskyProcesses();
        List<ValidationMessageEntity> DoServiceStateValidation(List<string> serviceNames);
    }
}
