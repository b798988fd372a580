/*
 * Holds favorite policies as path/name pairs in memory and persists them as UTF-8 JSON in a Data
 * folder under the client install path read from the local-machine registry. Each Instance call
 * builds a separate object with an empty collection, so LoadFavorites must run before
 * HasBeenFavorited can report saved favorites. Add, Remove and Purge change only memory until
 * SaveFavorites rewrites the file. Failures in path lookup, loading and saving are logged to
 * RollingLog and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.ClientRollingLog;
using Microsoft.Win32;
using System.Text;

namespace CymeVia
{
    public class LocalFavorites : IFavoritesStore
    {
       
        #region Private vars

        /// <summary>
        /// Add, Remove and Purge each wrap the previous query in a new deferred one. The chain is
        /// re-evaluated on every Count or lookup, and a list passed to Purge is captured, so later
        /// changes to it alter the result.
        /// </summary>
        private IEnumerable<FavoriteItem> _favoritesCollection = Enumerable.Empty<FavoriteItem>();
        /// <summary>
        /// An empty value means the path is not resolved yet, so the registry is read again on
        /// every access until it succeeds.
        /// </summary>
        private string _localStorePathNoSlash = string.Empty;

        #endregion 

        #region Private properties

        private string LocalStoreName
        {
            get { return "EndUserWorkspaceFavorites.json"; }
        }

        /// <summary>
        /// For example, a Path value of "C:\X\" becomes "C:\X\Data". A missing key leaves the empty
        /// string, so LocalStoreFullPath becomes a backslash plus the file name. A missing Path
        /// value makes TrimEnd throw, which is logged and turned into an empty string.
        /// </summary>
        private string LocalStorePathNoSlash
        {
            get
            {
                if (!_localStorePathNoSlash.IsNullOrEmpty())
                {
                    return _localStorePathNoSlash;
                }
                
                RegistryKey rootKey = null;
                try
                {
                    rootKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\cyvivia\\managementsuite\\WinClient");
                    if (rootKey != null)
                    {
                        _localStorePathNoSlash = (rootKey.GetValue("Path") as string).TrimEnd(new[]{'\\'});
                        _localStorePathNoSlash += "\\Data";
                    }

                    return _localStorePathNoSlash;
                }
                catch (Exception e)
                {
                    RollingLog.Log("Got an exception getting client install path, exception was: [{0}]", e.Message);
                    return string.Empty;
                }
                finally
                {
                    if (rootKey != null)
                    {
                        rootKey.Close();
                        rootKey.Dispose();
                    }
                }
            }
        }

        private string LocalStoreFullPath
        {
            get { return LocalStorePathNoSlash + "\\" + LocalStoreName; }
        }

        #endregion

        #region Construction

        private LocalFavorites() { }

        /// <summary>
        /// No instance is shared; each call starts with no favorites and an unresolved path.
        /// </summary>
        public static LocalFavorites Instance()
        {
            return new LocalFavorites();
        }

        #endregion

        #region Favorites public 

        /// <summary>
        /// Matches only on the exact path string; names are not compared.
        /// </summary>
        public bool HasBeenFavorited(string path)
        {
            var bFavorite = (_favoritesCollection.FirstOrDefault(p => p.Path == path) != null);
            return bFavorite;
        }

        public void LoadFavorites()
        {
            // Refresh empties the collection first to force a reload. If the file holds no
            // favorites, the file is read again on every call.
            if (_favoritesCollection.Count() > 0) return;   // Only load if we don't have any yet, this call fires a LOT.

            try
            {
                if (File.Exists(LocalStoreFullPath))
                {
                    RollingLog.Log("Attempting to load favorites...");
                    var favString = File.ReadAllText(LocalStoreFullPath, System.Text.Encoding.UTF8);
                    _favoritesCollection = favString.FromJSON<IEnumerable<FavoriteItem>>();

                    _favoritesCollection.ForEach(f => RollingLog.Log("\tPolicy [{0}] is a favorite", f.Name));

                    RollingLog.Log("[{0}] favorites loaded from the local store", _favoritesCollection.Count());
                }
            }
            catch(Exception e)
            {
                RollingLog.Log("Got an exception trying to load portal manager favorites, exception was: [{0}]", e.Message);
            }
        }

        public void SaveFavorites()
        {
            try
            {
                RollingLog.Log("Attempting to save favorites, there are [{0}] currently selected to be saved...", _favoritesCollection.Count());

                _favoritesCollection.ForEach(f => RollingLog.Log("\tPolicy [{0}] is marked as a favorite", f.Name));

                // Overwrites the whole file with the current collection.
                File.WriteAllText(LocalStoreFullPath, _favoritesCollection.ToJSON(), System.Text.Encoding.UTF8);

                RollingLog.Log("Favorites saved");
            }
            catch(Exception e)
            {
                RollingLog.Log("Got an exception trying to persist portal manager favorites, exception was: [{0}]", e.Message);
            }
        }

        public void AddFavorite(string path, string name)
        {
            // Empty paths or names are ignored. Duplicates are not checked, so one path can appear
            // more than once.
            if (path.IsNullOrEmpty() || name.IsNullOrEmpty()) return;

            _favoritesCollection = _favoritesCollection.Concat(new []{new FavoriteItem{Name = name, Path = path}});
            RollingLog.Log("Policy [{0}] has been added to favorites", name);
        }

        public void RemoveFavorite(string path, string name)
        {
            // Removes every entry with this path; name is used only for the log line.
            _favoritesCollection = _favoritesCollection.Where(p => p.Path != path);
            RollingLog.Log("Policy [{0}] has been removed from favorites", name);
        }

        public void PurgeStaleFavorites(IEnumerable<string> existingList)
        {
            // A null or empty list leaves the favorites unchanged instead of removing all of them.
            if (existingList == null || existingList.Count() == 0) return;

            _favoritesCollection = _favoritesCollection.Where(f => existingList.Contains(f.Path));
        }

        /// <summary>
        /// Discards unsaved in-memory changes and reloads from the file.
        /// </summary>
        public void Refresh()
        {
            _favoritesCollection = Enumerable.Empty<FavoriteItem>();
            LoadFavorites();
        }
        #endregion
    }
}
