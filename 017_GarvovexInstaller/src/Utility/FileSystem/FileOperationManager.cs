/*
 * Keeps an ordered record of the file changes an update makes, so they can be reversed later, even
 * by another instance built from a stored record list. Apply and Rollback share AppliedActions,
 * and both resolve relative targets under the install and backup folders through FullPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.FileSystem
{
    /// <summary>
    /// Applies file actions under the install folder. A file that is replaced or deleted is first copied
    /// to the same relative path under the backup folder; Rollback undoes the recorded actions in reverse
    /// order (restores saved files, deletes added ones).
    /// </summary>
    public class FileOperationManager : IFileOperationManager
    {
        private readonly string _installLocation;
        private readonly string _backupPath;

        public FileOperationManager(string installLocation, string backupPath)
            : this(installLocation, backupPath, new List<string>())
        {
        }

        /// <summary>
        /// Takes a copy of a saved action list, such as the one PatchUninstaller reads back from
        /// the registry, so Rollback can run without the manager that made the changes.
        /// </summary>
        public FileOperationManager(string installLocation, string backupPath, IEnumerable<string> appliedActions)
        {
            _installLocation = installLocation;
            _backupPath = backupPath;
            AppliedActions = appliedActions.ToList();
        }

        public List<string> AppliedActions { get; private set; }

        public void Apply(FileAction action, IEmbeddedFileHelper embeddedFileHelper)
        {
            var target = FullPath(_installLocation, action.Target);
            // This one existence check, made before the backup, decides both the record type and
            // whether a Delete has anything to do.
            var exists = File.Exists(target);

            if (exists)
                Copy(target, FullPath(_backupPath, action.Target));

            if (action.Action == FileActionType.Delete)
            {
                // Deleting a file that is not there records nothing, so Rollback will not recreate
                // it.
                if (!exists)
                    return;
                File.Delete(target);
                AppliedActions.Add(FileActionType.Delete + "|" + action.Target);
                return;
            }

            // The record is made before writing, so a half written file is undone too.
            AppliedActions.Add((exists ? FileActionType.Replace : FileActionType.Add) + "|" + action.Target);
            embeddedFileHelper.WriteToFile(action.Source, target);
        }

        public void Rollback()
        {
            // Walking backwards undoes later changes first; a Replace or a Delete is undone by
            // copying the saved backup over the target.
            for (var i = AppliedActions.Count - 1; i >= 0; i--)
            {
                var parts = AppliedActions[i].Split(new[] { '|' }, 2);
                var type = (FileActionType)Enum.Parse(typeof(FileActionType), parts[0]);
                var target = FullPath(_installLocation, parts[1]);

                if (type == FileActionType.Add)
                {
                    if (File.Exists(target))
                        File.Delete(target);
                }
                else
                {
                    Copy(FullPath(_backupPath, parts[1]), target);
                }
            }
            // Clearing the list makes a second Rollback do nothing; if a copy throws, this line is
            // never reached and the list is left as it was.
            AppliedActions.Clear();
        }

        private static void Copy(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
        }

        private static string FullPath(string folder, string relativePath)
        {
            // Both separator kinds are split and empty parts dropped, so bin/app.dll and
            // \bin\app.dll both resolve to folder\bin\app.dll.
            var parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(new[] { folder }.Concat(parts).ToArray());
        }
    }
}
