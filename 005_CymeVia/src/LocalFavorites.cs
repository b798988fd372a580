/*
 * Keeps the user's favorite policies in memory as Name and Path pairs and saves them as UTF-8 JSON
 * in a folder under the user's application data. Favorites are matched by the task id parsed from
 * a policy path, so two paths with the same id count as one favorite. Building a store moves a
 * file left in the Data folder under the registry install path to that folder. LoadFavorites must
 * run before HasBeenFavorited can find anything. AddFavorite and RemoveFavorite save at once,
 * while PurgeStaleFavorites changes only memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.ClientRollingLog;
using Microsoft.Win32;
using PolicyData;

namespace CymeVia
{
	public class LocalFavorites : IFavoritesStore
	{
		/// <summary>
		/// Held as a deferred sequence. Where and Concat stack onto it, so every Count, Any or save
		/// reruns the chained filters over the loaded items.
		/// </summary>
		private IEnumerable<FavoriteItem> _favoritesCollection = Enumerable.Empty<FavoriteItem>();
		
		private string LocalStoreName => "EndUserWorkspaceFavorites.json";
		
		private string _localStorePathNoSlash = string.Empty;
		/// <summary>
		/// Built from the registry Path value with trailing backslashes trimmed and \Data appended,
		/// for example C:\Client\ becomes C:\Client\Data. Only a non-empty result is cached, so a
		/// missing key means the registry is read again on the next call. A missing Path value
		/// throws in TrimEnd, which is logged and gives an empty string.
		/// </summary>
		private string LocalStorePathNoSlash
		{
			get
			{
				if (!string.IsNullOrEmpty(_localStorePathNoSlash))
				{
					return _localStorePathNoSlash;
				}

				RegistryKey mainkeyHKLM = null;
				
				try
				{
					mainkeyHKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\cyvivia\managementsuite\WinClient");
					
					if (mainkeyHKLM != null)
					{
						_localStorePathNoSlash = (mainkeyHKLM.GetValue("Path") as string).TrimEnd(new char[] { '\\' });
						_localStorePathNoSlash += "\\Data";
					}

					return _localStorePathNoSlash;
				}
				catch (Exception ex)
				{
					RollingLog.Log("Got an exception getting client install path, exception was: [" + ex.Message + "]");
				}				
				finally
				{
					if (mainkeyHKLM != null)
					{
						mainkeyHKLM.Close();
						mainkeyHKLM.Dispose();
					}
				}

				return string.Empty;
			}
		}
		
		private string _localStoreApplicationDataPathNoSlash = string.Empty;
		/// <summary>
		/// Created on first use and cached for the life of the instance.
		/// </summary>
		private string LocalStoreApplicationDataPathNoSlash
		{
			get
			{
				if (!_localStoreApplicationDataPathNoSlash.IsNullOrEmpty())
				{
					return _localStoreApplicationDataPathNoSlash;
				}

				_localStoreApplicationDataPathNoSlash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyviVia\\PortalManager");

				if (!Directory.Exists(_localStoreApplicationDataPathNoSlash))
				{
					Directory.CreateDirectory(_localStoreApplicationDataPathNoSlash);
				}

				return _localStoreApplicationDataPathNoSlash;
			}
		}
		
		private string LocalStoreFullPath => LocalStorePathNoSlash + "\\" + LocalStoreName;
		
		private string LocalStoreProgramDataFullPath => LocalStoreApplicationDataPathNoSlash + "\\" + LocalStoreName;
		
		/// <summary>
		/// Reads the number after the first CP., ignoring case. Example: x\cp.42.xml gives the
		/// substring cp.42.xml, which splits into cp, 42 and xml, so the result is 42. No CP. gives
		/// -1; a non-numeric segment or a null path is logged and also gives -1.
		/// </summary>
		private int TaskIdFromPath(string policyPath)
		{
			try
			{
				var iFoundIndex = policyPath.IndexOf("CP.", StringComparison.OrdinalIgnoreCase);

				if (iFoundIndex < 0)
				{
					return -1;
				}
				
				return Convert.ToInt32(policyPath.Substring(iFoundIndex).Split('.')[1]);
			}
			catch (Exception ex)
			{
				RollingLog.Log("Got an exception trying to determine if the policy: [" + policyPath + "] is a favorite, exception was: [" + ex.Message + "]");
			}

			return -1;
		}
		
		/// <summary>
		/// The copy keeps any file already at the new location, and the old file is deleted only
		/// after the copy succeeds. A failure is logged, so the store still builds.
		/// </summary>
		private void UpgradeFavoritesFileLocationIfNecessary()
		{
			// Runs only while a file still exists at the install location.
			if (!File.Exists(LocalStoreFullPath))
			{
				return;
			}
			
			RollingLog.Log("The favorites file needs to be moved to the new location in ProgramData, moving file...");
			try
			{
				if (!File.Exists(LocalStoreProgramDataFullPath))
				{
					File.Copy(LocalStoreFullPath, LocalStoreProgramDataFullPath);
				}
				File.Delete(LocalStoreFullPath);
			}
			catch (Exception ex)
			{
				RollingLog.Log("Got an exception moving the favorites file, exception was: [" + ex.Message + "]");
			}
		}
		
		/// <summary>
		/// Private, so stores come only from Instance; each starts with an empty collection.
		/// </summary>
		private LocalFavorites()
		{
			UpgradeFavoritesFileLocationIfNecessary();
		}
		
		/// <summary>
		/// Every call builds a new store and repeats the file move. Instances share state only
		/// through the file.
		/// </summary>
		public static LocalFavorites Instance()
		{
			return new LocalFavorites();
		}
		
		/// <summary>
		/// Applies only to Link packages. A favorite with the same name whose stored path still
		/// ends in .lnk or .url gets LinkPolicyPath, so task-id matching can find it. The change
		/// stays in memory until the next save.
		/// </summary>
		private bool CheckAndUpdateFavoriteIfNecessary(Package p)
		{
			if (p == null || p.Type != Package.PackageType.Link)
			{
				return false;
			}

			var item = _favoritesCollection.FirstOrDefault(f => f.Name == p.Name);
			
			if (item == null)
			{
				return false;
			}
			
			//If we got here it means that the policy was a link and a favorite, but the link was previously not updated, it is now
			if (item.Path.EndsWith(".lnk") || item.Path.EndsWith(".url"))
			{
				item.Path = p.LinkPolicyPath;
				return true;
			}

			return false;
		}

		private string GetPolicyPathByType(Package p)
		{
			if (p == null)
			{
				return string.Empty;
			}

			return p.Type == Package.PackageType.Link ? p.LinkPolicyPath : p.PolicyPath;
		}
		
		/// <summary>
		/// True when any favorite has the package's task id; a path with CP.42 matches a favorite
		/// whose path also has CP.42. Any exception, including one from a null package, is logged
		/// and gives false.
		/// </summary>
		public bool HasBeenFavorited(Package p)
		{			
			var policyPath = string.Empty;
			var taskId = -1;
			
			try
			{
				if (CheckAndUpdateFavoriteIfNecessary(p))
				{
					RollingLog.Log("Policy: [" + p.Name + "] was a favorite and needed to be updated.");
				}

				policyPath = p.Type == Package.PackageType.Link ? p.LinkPolicyPath : p.PolicyPath;
				taskId = TaskIdFromPath(policyPath);
				
				if (taskId < 0)
				{
					RollingLog.Log("Unable to determine if the policy: [" + policyPath + "] is a favorite, the task id was invalid");
					return false;	
				}

				return _favoritesCollection.Any(f => TaskIdFromPath(f.Path) == taskId);
			}
			catch (Exception ex)
			{
				RollingLog.Log("Got an exception trying to determine if the policy: [" + policyPath + "] is a favorite, exception was: [" + ex.Message + "]");
			}
			
			return false;
		}
		
		/// <summary>
		/// Reads the file only when the collection is empty, so a second call keeps changes made in
		/// memory. A missing file leaves it empty, and a null or unreadable JSON result resets it
		/// to empty.
		/// </summary>
		public void LoadFavorites()
		{
			try
			{
				if (_favoritesCollection.Count() > 0)
				{
					return;
				}

				if (File.Exists(LocalStoreProgramDataFullPath))
				{
					RollingLog.Log("Attempting to load favorites...");
					_favoritesCollection = IxneVo.Extensions.FromJSON<IEnumerable<FavoriteItem>>(File.ReadAllText(LocalStoreProgramDataFullPath, System.Text.Encoding.UTF8));
					
					if (_favoritesCollection == null)
					{
						_favoritesCollection = Enumerable.Empty<FavoriteItem>();
					}
					
					_favoritesCollection.ForEach(f => RollingLog.Log("\tPolicy [" + f.Name + "] is a favorite"));
					RollingLog.Log(string.Format("[{0}] favorite(s) loaded from the local store", _favoritesCollection.Count()));
				}
								
				return;
			}
			catch (Exception ex)
			{
				_favoritesCollection = Enumerable.Empty<FavoriteItem>();
				RollingLog.Log("Got an exception trying to load portal manager favorites, exception was: [" + ex.Message + "]");
			}
		}
		
		/// <summary>
		/// Replaces the whole file with the current collection. Failures are only logged, so
		/// callers are not told the save failed.
		/// </summary>
		public void SaveFavorites()
		{
			try
			{
				RollingLog.Log(string.Format("Attempting to persist favorites, [{0}] favorite(s) currently selected to be saved...", _favoritesCollection.Count()));
				
				_favoritesCollection.ForEach(f => RollingLog.Log("\tPolicy [" + f.Name + "] is marked as a favorite"));
				File.WriteAllText(LocalStoreProgramDataFullPath, _favoritesCollection.ToJSON(), System.Text.Encoding.UTF8);	
				RollingLog.Log("Favorites persisted");
			}
			catch (Exception ex)
			{
				RollingLog.Log("Got an exception trying to persist portal manager favorites, exception was: [" + ex.Message + "]");
			}
		}
		
		/// <summary>
		/// Appends without checking for an existing entry, so adding the same package twice stores
		/// it twice. A null package gives an empty path and is ignored.
		/// </summary>
		public void AddFavorite(Package p)
		{
			//Link based polices have to be updated so the incoming policy path is the existing policy path equals the link path
			var policyPathToUse = GetPolicyPathByType(p);

			if (policyPathToUse.IsNullOrEmpty() || p.Name.IsNullOrEmpty())
			{
				return;
			}
			
			_favoritesCollection = _favoritesCollection.Concat(new FavoriteItem[] { new FavoriteItem() { Name = p.Name, Path = policyPathToUse } });
			RollingLog.Log("Policy [" + p.Name + "] has been added to favorites");

			SaveFavorites();
		}

		/// <summary>
		/// Drops every favorite with the package's task id. A path without one yields -1, which
		/// matches favorites whose paths also lack an id.
		/// </summary>
		public void RemoveFavorite(Package p)
		{
			var policyPathToUse = GetPolicyPathByType(p);
			var taskId = TaskIdFromPath(policyPathToUse);
			
			_favoritesCollection = _favoritesCollection.Where(f => TaskIdFromPath(f.Path) != taskId);
			RollingLog.Log("Policy [" + p.Name + "] has been removed from favorites");
			
			SaveFavorites();
		}

		/// <summary>
		/// Keeps only favorites whose task id matches some package in the list; with ids 3 and 7
		/// stored and only 7 listed, 7 remains. A null or empty list changes nothing, and nothing
		/// is saved here.
		/// </summary>
		public void PurgeStaleFavorites(IEnumerable<Package> existingList)
		{
			if (existingList == null || existingList.Count() == 0)
			{
				return;
			}

			RollingLog.Log(string.Format("PurgeStaleFavorites: Purging stale favorites, there are [{0}] favorites before purge.", _favoritesCollection.Count()));
						
			_favoritesCollection = _favoritesCollection.Where(fav => existingList.Any(pkg => TaskIdFromPath(GetPolicyPathByType(pkg)) == TaskIdFromPath(fav.Path)));
			
			RollingLog.Log(string.Format("PurgeStaleFavorites: Finished purging stale favorites, there are [{0}] favorites after purge.", _favoritesCollection.Count()));
		}
		
		/// <summary>
		/// Emptying first makes LoadFavorites read the file again, which drops unsaved changes.
		/// </summary>
		public void Refresh()
		{
			_favoritesCollection = Enumerable.Empty<FavoriteItem>();
			LoadFavorites();
		}
	}
}
