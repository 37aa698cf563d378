using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Interfaces
{
    /// <summary>Applies file actions under one install folder, saving what it replaces so it can undo them.</summary>
    public interface IFileOperationManager
    {
        /// <summary>What was done, in order: "Replace|path", "Add|path" or "Delete|path".</summary>
        List<string> AppliedActions { get; }
        void Apply(FileAction action, IEmbeddedFileHelper embeddedFileHelper);
        void Rollback();
    }
}
