using System;
using System.Collections.Generic;
using System.IO;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// The starred clips of one recording folder, kept in a small list file inside it.
    /// <para>
    /// Clips are remembered by file name, not full path: the same folder is reached as both
    /// <c>/sdcard/...</c> and <c>/storage/emulated/0/...</c>, and the list should travel with the
    /// folder when it is copied off the headset.
    /// </para>
    /// </summary>
    public sealed class GalleryFavourites
    {
        private const string FileName = ".favourites.txt";

        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _directory;
        private bool _loaded;

        /// <summary>Points the list at a folder; a different folder is read afresh.</summary>
        public void SetDirectory(string directory)
        {
            if (string.Equals(_directory, directory, StringComparison.Ordinal)) return;
            _directory = directory;
            Invalidate();
        }

        /// <summary>Forgets what was read, so the next lookup reads the file again.</summary>
        public void Invalidate()
        {
            _loaded = false;
        }

        public bool IsFavourite(string fullPath)
        {
            EnsureLoaded();
            return _names.Contains(Path.GetFileName(fullPath));
        }

        /// <summary>Stars or unstars a clip and saves the list; returns the new state.</summary>
        public bool Toggle(string fullPath)
        {
            EnsureLoaded();
            string name = Path.GetFileName(fullPath);
            bool nowFavourite = !_names.Remove(name);
            if (nowFavourite) _names.Add(name);
            Save();
            return nowFavourite;
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _names.Clear();
            string path = ListPath();
            if (path == null || !File.Exists(path)) return;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string name = line.Trim();
                    if (name.Length > 0) _names.Add(name);
                }
            }
            catch (Exception exception)
            {
                ModLog.Warn("Could not read the gallery favourites: " + ModLog.Describe(exception));
            }
        }

        private void Save()
        {
            string path = ListPath();
            if (path == null) return;
            try
            {
                File.WriteAllLines(path, _names);
            }
            catch (Exception exception)
            {
                ModLog.Warn("Could not save the gallery favourites: " + ModLog.Describe(exception));
            }
        }

        private string ListPath()
        {
            return string.IsNullOrEmpty(_directory) ? null : Path.Combine(_directory, FileName);
        }
    }
}
