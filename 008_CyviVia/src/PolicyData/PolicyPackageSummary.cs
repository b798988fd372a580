/*
 * Holds the descriptive and status details of one policy package as plain strings, plus a subclass
 * that adds three more string fields. The constructor starts every base property at an empty
 * string so readers need not test for null, and ToString returns the title so any display that
 * calls it shows the package by name.
 */
using System;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;

namespace PolicyData
{
    public class PolicyPackageSummary
    {
        public string Title { get; set; }                   // string
        public string Description { get; set; }             // string
        public string Category { get; set; }                // string
        public string PublishedDate { get; set; }           // string 
        public string Tags { get; set; }                    // string[] Comma Seperated 
        public string ScreenShot_0 { get; set; }            // string 
        public string ScreenShot_1 { get; set; }            // string
        public string ScreenShot_2 { get; set; }            // string
        public string Logo { get; set; }                    // string
        public string Type { get; set; }                    // string         
        public string Size { get; set; }                    // string         
        /// <summary>
        /// The ID and the estimate and reboot fields are strings even where the notes say int, so
        /// callers must parse them, and an empty string means unset.
        /// </summary>
        public string ID { get; set; }                      // string/int
        public string ApplicationVendor { get; set; }       // string
        public string EstDownloadTime { get; set; }         // string/int 
        public string EstInstallTime { get; set; }          // string/int 
        public string RebootExpected { get; set; }          // string/int 
        public string PolicyFile { get; set; }              // Directory name of policy
        public string Status { get; set; }                  // Policy Status (available, etc)
        public string DownloadPercentage { get; set; }      // Downloading (Just in case)
        public string LeaveInPortal { get; set; }           // Leave in web portal -1 all, 0 dont leave, 1 leave portal
        public string Mode { get; set; }                    // 0 mandatory, 1 self, 2 both
        public string DocumentFileType { get; set; }        // the file type for the shared document
        public string CategoryImage { get; set; }           // the image associated with the category

        /// <summary>
        /// Sets all 23 properties above to string.Empty; a property added later stays null unless
        /// it is also set here.
        /// </summary>
        public PolicyPackageSummary()
        {
            Title = string.Empty;
            Description =string.Empty;
            Category = string.Empty;
            PublishedDate = string.Empty;
            Tags = string.Empty;
            ScreenShot_0 = string.Empty; 
            ScreenShot_1 = string.Empty;
            ScreenShot_2 = string.Empty;
            Logo = string.Empty; 
            Type = string.Empty;         
            Size = string.Empty;         
            ID = string.Empty; 
            ApplicationVendor = string.Empty;
            EstDownloadTime = string.Empty; 
            EstInstallTime = string.Empty; 
            RebootExpected = string.Empty;
            PolicyFile = string.Empty;
            Status = string.Empty;      
            DownloadPercentage = string.Empty;
            LeaveInPortal = string.Empty;     
            Mode = string.Empty;
            DocumentFileType = string.Empty;
            CategoryImage = string.Empty;
        }

        /// <summary>
        /// A summary whose title was never assigned returns an empty string here, not null.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// The three added properties have no initializer, and the base constructor sets only base
    /// properties, so they start as null, unlike the inherited ones.
    /// </summary>
    public class PolicyPackageSummaryEx : PolicyPackageSummary
    {
        public string bScreenShotsExists { get; set; }
        public string bRebootRequiredExists { get; set; }
        public string bEstInstallTimeExists { get; set; }

    }
}
