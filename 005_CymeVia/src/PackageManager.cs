/*
 * Turns each non-required policy reported by PolicyAPI into a Package and hands it to a caller's
 * callback, resolving each policy's logo to an Image along the way. LoadImage uses a cached file
 * under a machine-wide images folder, a download through a loopback proxy to the preferred core
 * server, or a compressed base64 decode, and falls back to a 56x56 white bitmap when these fail. A
 * white bitmap found in the cache is taken as an earlier failed download and fetched again.
 * PackagesOneLoad fills each Package from portal settings and the policy's status file, registers
 * its category in CategoryCollection, and collects never-run documents, which are then updated on
 * a BackgroundWorker.
 */
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using Microsoft.Win32;
using PolicyData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CymeVia.Resources;
using System.IO;
using System.Net;
using System.Drawing;

namespace CymeVia
{
    /// <summary>
    /// Static members handle image caching, downloading and time conversion and need no instance;
    /// instance members build Packages and own the background document-status worker.
    /// </summary>
    public class PackageManager
    {
        /// <summary>
        /// Each read builds the folder path from the common application data folder and creates the
        /// folder if it is missing, so callers can write into it without their own check; the
        /// returned string ends with a backslash.
        /// </summary>
        static public string MachineImageDirectory
        {
            get 
            {
                string imageFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyviVia\ManagementSuite\Images\";
                if (!Directory.Exists(imageFolder))
                {
                    Directory.CreateDirectory(imageFolder);
                }
                return imageFolder;
            }
        }
        /// <summary>
        /// Returns true only for a 56x56 image whose every pixel equals opaque white, which is the
        /// shape BlankWhiteImage produces. Any other size, a null load, or a single differing pixel
        /// gives false.
        /// </summary>
        private static bool IsBlankWhiteImage(string sPath)
        {
            int width = 56;
            int height = 56;
            using (Image image = ImageTools.LoadImage(sPath))
            {
                if (image != null && image.Width == width && image.Height == height)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            var pixel = ((Bitmap)image).GetPixel(x, y);
                            // Whole ARGB values are compared, so a white pixel with lower alpha
                            // still counts as not white.
                            if (pixel.ToArgb() != System.Drawing.Color.White.ToArgb())
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        static public Image LoadImage(string sUrlToCoreImageFile)
        {
            Image image = BlankWhiteImage();

            if (sUrlToCoreImageFile.IsNullOrEmpty())
            {
                RollingLog.Log("LoadImage - empty or null path [{0}] to image file, so returing BlankWhiteImage", sUrlToCoreImageFile);
                return image;
            }

            // A rooted local path is looked up only by its file name inside the images folder and
            // is never copied there. If it is not already cached, the white placeholder is
            // returned.
            if (IsUrlImage(sUrlToCoreImageFile) || IsLocalPath(sUrlToCoreImageFile))
            {
                //this is a url, check cache or download locally
                string sFileName = System.IO.Path.GetFileName(sUrlToCoreImageFile);
                // The cache is keyed by file name alone, so two URLs ending in the same file name
                // share one cached file.
                string sLocalPath = System.IO.Path.Combine(MachineImageDirectory, sFileName);

                bool bDownload = false;
                bool isInCache = IsImageInCache(sUrlToCoreImageFile);
                if (isInCache)
                {
                    // The fallback branch below writes exactly this kind of all-white file after a
                    // failed download, so finding one triggers another attempt instead of showing
                    // it.
                    if (IsBlankWhiteImage(sLocalPath))
                    {
                        RollingLog.Log("LoadImage - existing BlankWhiteImage found in cache for file: [{0}], so try and redownload it.", sLocalPath);
                        bDownload = true;
                    }
                    else
                    {
                        image = ImageTools.LoadImage(sLocalPath);
                        if (image == null)
                        {
                            RollingLog.Log("ImageTools.LoadImage failed for file in cache, so setting IMG to BlankWhiteImage for [{0}]", sLocalPath);
                            image = BlankWhiteImage();
                        }
                    }
                }
                else
                {
                    if (IsUrlImage(sUrlToCoreImageFile))
                    {
                        bDownload = true;
                    }
                }

                if (bDownload)
                {
                    RollingLog.Log("LoadImage - redownloading image file: [{0}]", sFileName);
                    // Download errors are caught and logged inside this call, so success is judged
                    // afterwards only by whether the cached file now exists.
                    PackageManager_DoDownloadImages(sUrlToCoreImageFile);

                    //repeat the image load on succesful download (may need a r/w lock?)
                    isInCache = IsImageInCache(sUrlToCoreImageFile);
                    if (isInCache)
                    {
                        image = ImageTools.LoadImage(sLocalPath);
                        if (image == null)
                        {
                            RollingLog.Log("ImageTools.LoadImage failed for PackageManager_DoDownloadImages file: [{0}] in cache, so setting IMG to BlankWhiteImage", sLocalPath);
                            image = BlankWhiteImage();
                        }
                    }
                    else
                    {
                        RollingLog.Log("LoadImage failed to download the image file [{0}] from PackageManager_DoDownloadImages, so save BlankWhiteImage as fallback",sUrlToCoreImageFile);
                        image = BlankWhiteImage();
                        // Saving the placeholder means a later call finds it in the cache,
                        // recognises it through IsBlankWhiteImage, and retries the download.
                        ImageTools.SaveImage(sLocalPath, image);
                    }
                }
                return image;
            }

            //not a url, so try to convert from string
            try
            {
                // Any string that is neither a URL nor a rooted path is treated as compressed
                // base64 image data. If decoding throws, the error is logged and the placeholder
                // is kept.
                Image convertedImage = DataCompression.ImageFromCompressedBase64String(sUrlToCoreImageFile);
                // This compares references: the decoded image replaces the placeholder only when
                // it is non-null.
                if (convertedImage != null && convertedImage != image)
                {
                    image = convertedImage;
                }
            }
            catch(Exception e1)
            {
                RollingLog.Log("LoadImage exception using ImageFromCompressedBase64String [{0}]", e1.ToString());
            }
            
            return image;
        }

        /// <summary>
        /// Reads the CoreServer value under HKLM. A missing key makes OpenSubKey return null and
        /// the dereference throws, so that case and any other registry failure yield null; a
        /// missing value also yields null.
        /// </summary>
        static string CoreServerName
        {
            get
            {
                try
                {
                    string sSoftwareKey = @"Software{0}Intel\CyviVia\LDWM";

                    // In a 64-bit process the format inserts Wow6432Node between Software and the
                    // rest of the path; otherwise a single backslash joins them.
                    if (Environment.Is64BitProcess)
                    {
                        sSoftwareKey = string.Format(sSoftwareKey, @"\Wow6432Node\");
                    }
                    else
                    {
                        sSoftwareKey = string.Format(sSoftwareKey, @"\");
                    }
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sSoftwareKey))
                    {
                        return (string)key.GetValue("CoreServer");
                    }
                }
                catch (Exception)
                {
                    //something wrong with the registry lookup, lets just use the sImageUrl
                    return null;
                }
            }
        }

        static string GetCoreNameFromUrl(string sUrl)
        {
            string coreName = string.Empty;

            int start = sUrl.IndexOf("://") + 3;
            int end = sUrl.IndexOf('/', start);
            coreName = sUrl.Substring(start, end - start);

            //could test if this coreName matches a their preferred core, but just override it if it doesn't match
            string sPreferredCore = CoreServerName;
            if ((string.Compare(coreName, sPreferredCore) != 0) && !string.IsNullOrEmpty(sPreferredCore))
            {
                coreName = sPreferredCore;
            }
            return coreName;
        }

        /// <summary>
        /// Creates a new 56x56 bitmap on every call with every pixel set to white, and the caller
        /// owns it. The size must stay equal to the check in IsBlankWhiteImage, or saved
        /// placeholders would no longer be recognised and retried.
        /// </summary>
        static Image BlankWhiteImage()
        {
            Bitmap image = new Bitmap(56, 56);
            for (int x = 0; x < 56; x++)
            {
                for (int y = 0; y < 56; y++)
                {
                    image.SetPixel(x, y, System.Drawing.Color.White);
                }
            }
            return image;
        }

        /// <summary>
        /// DoDownloadImages using proxy 
        /// </summary>
        static void PackageManager_DoDownloadImages(string sImageUrl)
        {
            //sImageUrl looks like  this  "http://<server>:9593/core/<id>/local/images/LDClientImages/<id>/<file>.png" 
            //and need to be changed to "http://<preferred core>:443/core/<id>/local/images/LDClientImages/<id>/<file>.png" 

            // readjust URL with this as ldiscan.exe will just use the https://ip:9593/core/com_0xdata
            Func<string,string> adjustUrl = (url) =>
            {
                int start = url.IndexOf("://") + 3;
                string sNewPrefix = "http://" + GetCoreNameFromUrl(sImageUrl) + ":443";

                //could do IndexOf here, but FirstIndexOf of '/' after the server name should be fine
                start = url.IndexOf('/', start); //start at https:// then strip off everything up to and included the next /
                return sNewPrefix + url.Substring(start); //attach new "http://" + core up to the 443 port
            };

            const int WEBPROXYPORT = 9592;


            try
            {              

                //new way of doing this with the proxy
                WebClient myProxyClient = new WebClient();
                // Every request from this client goes through an HTTP proxy on the loopback
                // address at WEBPROXYPORT.
                myProxyClient.Proxy = new WebProxy("127.0.0.1", WEBPROXYPORT); 

                string sFileName = System.IO.Path.GetFileName(sImageUrl);

                // The destination is derived exactly like sLocalPath in LoadImage and like
                // IsImageInCache, so the existence check after the download finds this file.
                string sDestinationPath = System.IO.Path.Combine(MachineImageDirectory, sFileName);


                string sNewUrl = adjustUrl(sImageUrl);
                RollingLog.Log("PackageManager_DoDownloadImages: Downloading image from url: [{0}] to folder:[{1}]", sNewUrl, sDestinationPath);
                // DownloadFile blocks until it finishes. Any exception is logged by message only
                // and swallowed, leaving the caller to check the cache.
                myProxyClient.DownloadFile(sNewUrl, sDestinationPath);
            }
            catch (Exception ex)
            {
                RollingLog.Log("PackageManager_DoDownloadImages: exception-{0}", ex.Message);
            }
        }


        string GetIconPath(string policyPath)
        {
            return string.Empty;
        }

        /// <summary>
        /// The epoch value has DateTimeKind Unspecified, which ToLocalTime treats as UTC. For
        /// example, 86400 becomes 1970-01-02 00:00 UTC shown in local time, and 0 gives the epoch
        /// in local time.
        /// </summary>
        public static DateTime TimeTToDateTime(long timetValue)
        {
            DateTime returnValue = new DateTime(1970, 1, 1, 0, 0, 0);
            returnValue += new TimeSpan(timetValue * TimeSpan.TicksPerSecond);
            returnValue = returnValue.ToLocalTime();
            return returnValue;
        }

        /// <summary>
        /// Convert packageManager item type to TaskDialog PackageType type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        internal Package.PackageType ItemTypeToPackageType(PolicyItemType type)
        {
            // Five item types map one-to-one; every other value gives Unknown.
            switch (type)
            {
                case PolicyItemType.AV:
                    return Package.PackageType.AV;
                case PolicyItemType.ChangeSettings:
                    return Package.PackageType.ChangeSettings;
                case PolicyItemType.Installer:
                    return Package.PackageType.Installer;
                case PolicyItemType.Patch:
                    return Package.PackageType.Patch;
                case PolicyItemType.Reboot:
                    return Package.PackageType.Reboot;
                default:
                    return Package.PackageType.Unknown;
            }
        }

        internal string AdjustedRebootOptions(string option)
        {
            // Only null, empty, "False" and "false" become the localized No, and only "True" and
            // "true" become Yes. Other text such as "FALSE" or "Maybe" is returned unchanged.
            if (option.IsNullOrEmpty() || option == "False" || option == "false")
            {
                return CymeVia.Resources.UIStrings.No;
            }
            else if (option == "True" || option == "true")
            {
                return CymeVia.Resources.UIStrings.Yes;
            }
            else
            {
                return option;
            }
        }

        /// <summary>
        /// Very similar to SoftwarePackageListControl.LoadImage, any doubt call this one
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns></returns>
        internal static bool IsUrlImage(string imageName)
        {
            if (imageName.IsNullOrEmpty())
            {
                return false;
            }
            var sub = new string(imageName.Take(6).ToArray());
            return sub.ContainsIgnoreCase("http:") || sub.ContainsIgnoreCase("https:");
        }

        /// <summary>
        /// Very similar to SoftwarePackageListControl.LoadImage, any doubt call this one
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns></returns>
        internal static bool IsLocalPath(string imageName)
        {
            // Rooted means starting with a directory separator or a drive letter and colon, such
            // as "C:\img\a.png". An exception from the path check, for example for illegal
            // characters, returns false.
            if (IsUrlImage(imageName))
            {
                return false;
            }

            try
            {
                return System.IO.Path.IsPathRooted(imageName);
            }
            catch(Exception)
            {
                return false;
            }
        }

        internal static bool IsImageInCache(string imageName)
        {
            // Only the file-name part is used, so a URL and a local path ending in the same name
            // hit the same cache entry. Reading MachineImageDirectory also creates the folder if
            // it is missing.
            return System.IO.File.Exists(System.IO.Path.Combine(MachineImageDirectory, System.IO.Path.GetFileName(imageName)));
        }

        /// <summary>
        /// This is the BIG ONE, load the policies!
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        internal bool PackagesOneLoad(Action<Package> action)
        {
            // Returns true after every policy has been passed to action, and false if anything
            // throws, including action itself or a bad Size value; packages delivered before the
            // throw stay delivered.
            try
            {
                // IDs start at "1" and are given only in the recognised-type branch, so packages
                // of unknown type get no ID.
                int uniqueId = 1;
                PolicyData.PolicyAPI pApi = new PolicyAPI();

                List<ClientPolicy> OnetimePolicies = pApi.GetNonRequiredPolicyObjects();
                List<string> newDocs = new List<string>();


                // Tags arrive with commas encoded as %COMMA%, and this restores them before the
                // value is stored.
                var CommaUnDecorator = new Func<string, string>((itemName) =>
                {
                    return itemName.Replace("%COMMA%", ",");
                });
                // Empty names are skipped; whether a repeated name is added twice is left to
                // CategoryCollection.Add.
                var AddToCategories = new Action<string>((catName) =>
                {
                    if (catName.Length > 0)
                    {
                        CategoryCollection.Add(new Category(catName));
                    }
                });
                var CreatePackageAddToList = new Action<ClientPolicy>((policy) =>
                {
                    // Only Optional or Required once-only policies without LeaveInPortal consult
                    // the portal status file; all other policies are always listed.
                    if (policy.PolicyInfo.Mode == PolicyOperationMode.Optional ||
                        policy.PolicyInfo.Mode == PolicyOperationMode.Required)
                    {
                        if (policy.PolicyInfo.Interval == PolicyPeriodicInterval.Once &&
                            !policy.PolicyInfo.LeaveInPortal)
                        {
                            // See if we should still show this policy to the user.
                            PolicyStatusInfo portalStatusInfo = PolicyStatusInfo.LoadFromFile(policy.AssociatedPolicyFile);

                            // A one-time policy with no status file gets one written and is still
                            // shown. It is hidden only once its status is SUCCESS or COMPLETED.
                            if (portalStatusInfo == null)
                            {
                                PolicyStatusInfo.GetInstance().ToStatusFile(policy.AssociatedPolicyFile);
                            }
                            else if (portalStatusInfo.Status == (uint)PolicyStatusInfo.InstStatus.SUCCESS
                                || portalStatusInfo.Status == (uint)PolicyStatusInfo.InstStatus.COMPLETED)
                            {
                                return; // The one time policy has completed and we aren't supposed to leave it in the portal.
                            }
                        }
                    }

                    #region read package

                    // A recognised Type setting gets the full set of portal fields. Otherwise the
                    // else branch builds a smaller Package typed from the policy's ItemType.
                    Package.PackageType pkgType = Package.GetPkgType(policy.PolicyInfo.PortalInfo.GetSetting("Type"));
                    if (pkgType != Package.PackageType.Unknown)
                    {
                        Package package = new Package();
                        package.Type = pkgType;

                        #region Setup standard settings
                        package.Name = policy.PolicyInfo.PortalInfo.GetSetting("Title").ToUnicodeString();
                        package.Description = policy.PolicyInfo.PortalInfo.GetSetting("Description").ToUnicodeString();
                        // Null descriptions become empty, so consumers can use Description without
                        // a null check.
                        if (package.Description == null)
                        {
                            package.Description = string.Empty;
                        }

                        package.ID = Convert.ToString(uniqueId++);
                        package.PolicyPath = policy.AssociatedPolicyFile;
                        package.PolType = policy.PolicyInfo.Mode;

                        string category = policy.PolicyInfo.PortalInfo.GetSetting("Category").ToUnicodeString();
                        if (category != null && category.Length > 0)
                        {
                            package.Cat = category;
                            AddToCategories(category);
                        }

                        #region Logo image
                        // LogoURL is preferred and Logo is used only when it is null or empty.
                        // Either value may be a URL, a rooted path or compressed base64 data, all
                        // handled by LoadImage.
                        string sImage = policy.PolicyInfo.PortalInfo.GetSetting("LogoURL");
                        if (sImage.IsNullOrEmpty())
                        {
                            sImage = policy.PolicyInfo.PortalInfo.GetSetting("Logo");
                        }
                        package.LogoImage = PackageManager.LoadImage(sImage);
                        sImage = null;
                        // A full garbage collection is forced after every logo, once per package,
                        // so the cost grows with the number of policies.
                        GC.Collect();
                        #endregion

                        package.Vendor = policy.PolicyInfo.PortalInfo.GetSetting("ApplicationVendor").ToUnicodeString();
                        package.EstDownloadTime = policy.PolicyInfo.PortalInfo.GetSetting("EstDownloadTime").ToUnicodeString();
                        package.EstInstallTime = policy.PolicyInfo.PortalInfo.GetSetting("EstInstallTime").ToUnicodeString();
                        package.RebootRequired = AdjustedRebootOptions(policy.PolicyInfo.PortalInfo.GetSetting("RebootExpected")).ToUnicodeString();
                        package.Tags = CommaUnDecorator(policy.PolicyInfo.PortalInfo.GetSetting("Tags")).ToUnicodeString();

                        // A missing or empty Size counts as 0. Non-numeric text throws
                        // FormatException, which ends the whole load through the outer catch.
                        string sizeString = policy.PolicyInfo.PortalInfo.GetSetting("Size");
                        package.TotalSize = Convert.ToInt64(sizeString.IsNullOrEmpty() ? "0" : sizeString);
                        #endregion

                        // Document packages take their path from PrimaryDocumentFilePath and get
                        // no Status or LastRun. A document whose status file exists with
                        // LastRunTime of zero or less is queued as new; a missing status file does
                        // not count as new.
                        if (package.Type == Package.PackageType.Doc)
                        {
                            PolicyStatusInfo statusInfo = pApi.PolicyStatusLoadFromFile(package.PolicyPath);

                            package.PrimaryFilePath = policy.PolicyInfo.PortalInfo.GetSetting("PrimaryDocumentFilePath");
                            if (statusInfo != null && statusInfo.LastRunTime <= 0)
                            {
                                newDocs.Add(package.PolicyPath);
                            }
                        }
                        else if (package.Type == Package.PackageType.Link)
                        {
                            package.PrimaryFilePath = package.PolicyPath;
                            package.LinkPolicyPath = policy.PolicyInfo.PortalInfo.GetSetting("AssociatedPolicyFile");
                        }
                        else
                        {
                            // For other recognised types a positive TotalDownloadSize overrides
                            // the portal Size. LastRun is converted from seconds since 1970.
                            PolicyStatusInfo statusInfo = pApi.PolicyStatusLoadFromFile(package.PolicyPath);
                            if (statusInfo != null)
                            {
                                package.Status = (PolicyStatusInfo.InstStatus)statusInfo.Status;
                                if (statusInfo.TotalDownloadSize > 0)
                                {
                                    package.TotalSize = statusInfo.TotalDownloadSize;
                                }
                                package.LastRun = TimeTToDateTime(statusInfo.LastRunTime);
                            }
                        }

                        // The callback runs synchronously on the calling thread, once per package,
                        // in policy order.
                        action(package);
                    }
                    else
                    {
                        // Packages of unknown type get no ID, Vendor, time estimates, reboot text,
                        // Tags or Size. Their type comes from ItemType and may still be Unknown.
                        Package package = new Package();
                        package.Name = policy.PolicyInfo.PortalInfo.GetSetting("Title").ToUnicodeString();
                        package.Description = policy.PolicyInfo.PortalInfo.GetSetting("Description").ToUnicodeString();
                        package.Type = ItemTypeToPackageType(policy.PolicyInfo.ItemType); // set package type from packageManager item type

                        if (package.Description == null)
                        {
                            package.Description = string.Empty;
                        }

                        string category = policy.PolicyInfo.PortalInfo.GetSetting("Category").ToUnicodeString();
                        if (category != null && category.Length > 0)
                        {
                            package.Cat = category;
                            AddToCategories(category);
                        }

                        #region Logo image
                        string sImage = policy.PolicyInfo.PortalInfo.GetSetting("LogoURL");
                        if (sImage.IsNullOrEmpty())
                        {
                            sImage = policy.PolicyInfo.PortalInfo.GetSetting("Logo");
                        }
                        package.LogoImage = PackageManager.LoadImage(sImage);
                        sImage = null;
                        GC.Collect();
                        #endregion

                        package.PolicyPath = policy.AssociatedPolicyFile;
                        package.PolType = policy.PolicyInfo.Mode;

                        // A status file is read for every package of unknown type, with the same
                        // size and LastRun rules as above.
                        PolicyStatusInfo statusInfo = pApi.PolicyStatusLoadFromFile(package.PolicyPath);
                        if (statusInfo != null)
                        {
                            package.Status = (PolicyStatusInfo.InstStatus)statusInfo.Status;
                            if (statusInfo.TotalDownloadSize > 0)
                            {
                                package.TotalSize = statusInfo.TotalDownloadSize;
                            }
                            package.LastRun = TimeTToDateTime(statusInfo.LastRunTime);
                        }

                        action(package);
                    }
                    #endregion
                });

                // Policies are processed in the order GetNonRequiredPolicyObjects returns them.
                OnetimePolicies.ForEach(policy => { CreatePackageAddToList(policy); policy = null; });

                // Update the status now that we've gathered the new docs.
                if (newDocs.Count() > 0)
                {
                    // This only starts the background update; PackagesOneLoad returns true without
                    // waiting for it to finish.
                    UpdateNewDocStatus(newDocs);
                }              

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PackagesOneLoad: exception - {0}", e.Message);
            }
            finally
            {               
                // Runs on both the success and the exception path, after the return value is
                // decided.
                GC.Collect();
            }
            return false;
        }
        #region -- private --
        /// <summary>
        /// Set to null by the completed handler, so a new worker is created only if the previous
        /// one has finished.
        /// </summary>
        BackgroundWorker _docStatusUpdateWorker;
        private void UpdateNewDocStatus_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> newDocs = (List<string>)e.Argument;
            PolicyAPI pApi = new PolicyAPI();

            // Paths are updated in list order on the worker thread. An exception stops the
            // remaining paths and surfaces only as RunWorkerCompleted's Error, which the completed
            // handler does not read.
            newDocs.ForEach(p => pApi.UpdateNewDocStatus(p));
        }

        private void UpdateNewDocStatus_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clearing the field lets the next UpdateNewDocStatus call create a fresh worker.
            _docStatusUpdateWorker = null;
        }

        /// <summary>
        /// wraps using BackgroundWorker to update docs to not new status
        /// </summary>
        /// <param name="newDocs">list of docs to update to not new status</param>
        private void UpdateNewDocStatus(System.Collections.Generic.List<string> newDocs)
        {
            if (_docStatusUpdateWorker == null)
            {
                _docStatusUpdateWorker = new BackgroundWorker();
            }
            _docStatusUpdateWorker.DoWork += new DoWorkEventHandler(UpdateNewDocStatus_DoWork);
            _docStatusUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateNewDocStatus_Completed);
            // The caller's list is passed by reference, so it must not change while the worker
            // reads it; PackagesOneLoad does not touch it afterwards.
            _docStatusUpdateWorker.RunWorkerAsync(newDocs);
        }
        #endregion
    }
}
