/*
 * Keeps small pieces of application state as one-element XML files in a Data folder under the
 * current working directory. The folder is created on first use, and the built-in Users group gets
 * Modify rights to it. Store and Save methods build a string rooted at <xml>, load it into an
 * XmlDocument and overwrite the target file. Get methods stream the file with XmlTextReader,
 * remember the most recently opened element name and take the text that follows it. Every path
 * helper goes through GetWorkingSubdirectory, so each may create the folder, and all depend on the
 * current directory at call time. A free-space check for the drive holding that folder is also
 * provided.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Security.Principal;
using System.Security.AccessControl;

namespace WelveTra
{
    public class DiskHelper
    {
        /// <summary>
        /// File names relative to the Data folder; schedulerFile gets a two-digit suffix and .xml
        /// appended by GetScheduleFilePath.
        /// </summary>
        static string lastScanFile = "lastscan.xml";
        static string settingsFile = "settings.xml";
        static string schedulerFile = "scheduler";
        static string serviceFile = "service.xml";
        static string runningFile = "running.xml";
        static string firstrun = "firstrun.xml";

        static string updateFile = "updatefile.xml";

        /// <summary>
        /// 1024 * 1024 * 5 = 5,242,880 bytes, the minimum EnsureEnoughSpaceRaiseError requires.
        /// </summary>
        static long _minExpectedFreeBytes = 1024 * 1024 * 5; //5MB

        /// <summary>
        /// Runs only when GetWorkingSubdirectory has just created the folder. The first rule,
        /// applied with Set, replaces any explicit Allow rules for Users on the folder itself with
        /// Modify. The second, added as inherit-only, passes Modify to files and subfolders created
        /// later without repeating it on the folder. Both changes are built in memory and written
        /// in one SetAccessControl call, so a thrown exception leaves the folder's rules as they
        /// were.
        /// </summary>
        static void SetModifyPermissionsToUsers(string path)
        {
            // Get the "Users" group. Every user who runs the client saves its settings here, so
            // the group may modify the folder and its files, but not change their permissions or
            // take ownership.
            var usersGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var rule = new FileSystemAccessRule(usersGroup,
                FileSystemRights.Modify,
                InheritanceFlags.None,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow);

            var directoryObj = new DirectoryInfo(path);
            // Only access rules are read, so owner and audit settings are not part of the object
            // written back.
            var directorySecurity = directoryObj.GetAccessControl(AccessControlSections.Access);
            directorySecurity.ModifyAccessRule(AccessControlModification.Set, rule, out bool accessAllowed);

            if (!accessAllowed)
                throw new InvalidOperationException("Failed to give modify permission to all users for path " + path);

            var inheritableRule = new FileSystemAccessRule(usersGroup,
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow);

            directorySecurity.ModifyAccessRule(AccessControlModification.Add, inheritableRule, out bool inheritanceAllowed);

            if (!inheritanceAllowed)
                throw new InvalidOperationException("Failed to give modify permission inheritance to all users for " + path);

            directoryObj.SetAccessControl(directorySecurity);
        }

        /// <summary>
        /// Appends \Data to the current directory, e.g. C:\Apps\Tool gives C:\Apps\Tool\Data.
        /// Permissions are changed only when this call creates the folder; an existing folder keeps
        /// its rules.
        /// </summary>
        public static string GetWorkingSubdirectory()
        {
            string workdir = string.Empty;

            workdir = Directory.GetCurrentDirectory() + "\\Data";
            if (!Directory.Exists(workdir))
            {
                Directory.CreateDirectory(workdir);
                SetModifyPermissionsToUsers(workdir);
            }

            return workdir;
        }

        /// <summary>
        /// Returns a fixed absolute path that does not depend on the current directory, unlike
        /// GetWorkingSubdirectory.
        /// </summary>
        public static string GetWorkingDirectory()
        {
            return "C:\\ProgramData\\TelteRia\\WelveTra";
        }

        /// <summary>
        /// file is a name relative to the Data folder, e.g. settings.xml.
        /// </summary>
        public static bool DiskFileExist(string file)
        {
            return File.Exists(GetWorkingSubdirectory() + @"\" + file);
        }

        private static string AppDataPathFile(string file)
        {
            return GetWorkingSubdirectory() + @"\" + file;
        }

        /// <summary>
        /// The drive letter fills both {0} slots, e.g. Data on D: with 4 MB free throws with [D:]
        /// in the message.
        /// </summary>
        public static void EnsureEnoughSpaceRaiseError()
        {
            if (IsDiskOutOfSpace(_minExpectedFreeBytes))
            {
                var message = string.Format("Not enough space on hard disk [{0}:]. Please ensure you have at least 5MB of free space on [{0}:]", GetInstallationDriveLetter());
                throw new IOException(message);
            }
        }

        public static bool IsDiskOutOfSpace(long minExpectedFreeBytes)
        {
            return IsDiskOutOfSpace(GetInstallationDriveLetter(), minExpectedFreeBytes);
        }

        /// <summary>
        /// A null or empty letter falls back to the installation drive. Only the first character
        /// after trimming is kept and upper-cased, so "d" and " d:\x" both become D:\. The result
        /// is true when minExpectedFreeBytes exceeds the free space, so exactly 5,242,880 bytes
        /// free against the default minimum returns false.
        /// </summary>
        public static bool IsDiskOutOfSpace(string driveLetter, long minExpectedFreeBytes)
        {
            bool retval = true;
            if (string.IsNullOrEmpty(driveLetter))
            {
                driveLetter = GetInstallationDriveLetter();
            }

            string tDrive = driveLetter.Trim().ToUpper().Substring(0, 1);
            tDrive = string.Format(@"{0}:\", tDrive);

            System.IO.DriveInfo dDrive = new System.IO.DriveInfo(tDrive);
            if (dDrive != null)
            {
                // AvailableFreeSpace is the space available to the current user, which disk quotas
                // can make smaller than the drive's total free space; it throws if the drive is
                // not ready.
                long free = dDrive.AvailableFreeSpace;
                retval = (minExpectedFreeBytes > free);
            }
            return retval;
        }

        /// <summary>
        /// First character of the Data folder path, upper-cased, e.g. C for C:\Apps\Tool\Data.
        /// </summary>
        public static string GetInstallationDriveLetter()
        {
            return GetWorkingSubdirectory().Trim().ToUpper().Substring(0, 1);
        }

        /// <summary>
        /// Unlike the other readers, filename is a full path, typically from GetScheduleFilePath.
        /// The result is true once the reader returns any node, even if no element ending in
        /// Scheduler was found. In that case data is left as the caller passed it; with several
        /// matches the last one wins.
        /// </summary>
        public static bool GetSchedulerData(ref string data, string filename)
        {
            XmlTextReader reader;
            string inode = "";
            bool exist = false;

            if (File.Exists(filename))
            {
                //open xml file
                reader = new XmlTextReader(filename);
                if (reader != null)
                {
                    // A null resolver stops the reader from fetching external entities or DTDs
                    // referenced by the file.
                    reader.XmlResolver = null;
                    //read xml file to end
                    while (reader.Read())
                    {
                        exist = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // inode is not cleared at end tags, so text after a closing tag is
                                // credited to the last element opened; the other readers behave
                                // the same way.
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                // SaveSchedulerData names the element after the scheduler:
                                // QuickScheduler, FullScheduler or UpdateScheduler.
                                if (inode.EndsWith("Scheduler"))
                                {
                                    data = reader.Value;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return exist;
        }

        /// <summary>
        /// Modes 0, 1 and 2 write QuickScheduler, FullScheduler and UpdateScheduler to
        /// scheduler01.xml, scheduler02.xml and scheduler03.xml. For example, mode 1 with value 30
        /// saves &lt;xml&gt;&lt;FullScheduler&gt;30&lt;/FullScheduler&gt;&lt;/xml&gt; as
        /// Data\scheduler02.xml. Any other mode leaves the suffix empty and saves a root with no
        /// child as scheduler.xml.
        /// </summary>
        public static void SaveSchedulerData(int mode, int value)
        {
            string xml = "<xml>";
            string suffix = string.Empty;

            switch (mode)
            {
                case 0:
                    xml += "<QuickScheduler>" + Convert.ToString(value) + "</QuickScheduler>";
                    suffix = "01";
                    break;
                case 1:
                    xml += "<FullScheduler>" + Convert.ToString(value) + "</FullScheduler>";
                    suffix = "02";
                    break;
                case 2:
                    xml += "<UpdateScheduler>" + Convert.ToString(value) + "</UpdateScheduler>";
                    suffix = "03";
                    break;
            }

            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetScheduleFilePath(suffix));
        }

        /// <summary>
        /// Reads Data\lastscan.xml, which no method here writes. Text under scandate is parsed with
        /// DateTime.Parse in the current culture and throws on a bad date. Text under any element
        /// whose name starts with item is appended to items in file order, so items must be
        /// non-null and keeps its earlier entries. Returns true if the file yielded any node, even
        /// with no date or items.
        /// </summary>
        public static bool GetLastScanResults(ref DateTime lastScanDate, ref List<string> items)
        {
            XmlTextReader reader;
            string inode = "";
            bool exist = false;

            if (DiskFileExist(lastScanFile))
            {
                //open xml file
                reader = new XmlTextReader(AppDataPathFile(lastScanFile));
                if (reader != null)
                {
                    reader.XmlResolver = null;
                    //read xml file to end
                    while (reader.Read())
                    {
                        exist = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (inode == "scandate")
                                {
                                    lastScanDate = DateTime.Parse(reader.Value);
                                }
                                else if (inode.StartsWith("item"))
                                {
                                    items.Add(reader.Value);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return exist;
        }

        /// <summary>
        /// The {0:0} format writes the integer without separators or decimals, e.g. mode -1 gives
        /// &lt;mode&gt;-1&lt;/mode&gt;; GetServiceData reads it back.
        /// </summary>
        public static void StoreServiceData(int mode)
        {
            string xml = "<xml>";

            xml += String.Format("<mode>{0:0}</mode>", mode);
            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetServiceFilePath());
        }

        public static void StoreUpdateData(string path)
        {
            string xml = "<xml>";

            // SecurityElement.Escape turns &, <, >, " and ' into entities so any path stays
            // well-formed XML; the reader in GetUpdateData turns them back.
            xml += String.Format("<path>{0}</path>", System.Security.SecurityElement.Escape(path));
            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetUpdateFilePath());
        }

        /// <summary>
        /// Returns the text of the path element, or an empty string when the file is missing or the
        /// element has no text.
        /// </summary>
        public static string GetUpdateData()
        {
            XmlTextReader reader;
            string inode = "";
            string ret = string.Empty;
            if (DiskFileExist(updateFile))
            {
                //open xml file
                reader = new XmlTextReader(GetUpdateFilePath());
                if (reader != null)
                {
                    reader.XmlResolver = null;
                    //read xml file to end

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (inode == "path")
                                {
                                    ret = reader.Value;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Overwrites running.xml with the mode; GetRunningData reads it and CheckRunningFilePath
        /// tests for the file.
        /// </summary>
        public static void StoreIsRunning(int mode)
        {
            string xml = "<xml>";

            xml += String.Format("<mode>{0:0}</mode>", mode);
            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetRunningFilePath());
        }

        /// <summary>
        /// Overwrites firstrun.xml; GetFirstRunData and CheckFirstRunFilePath read and test it.
        /// </summary>
        public static void StoreFirstRun(int mode)
        {
            string xml = "<xml>";

            xml += String.Format("<mode>{0:0}</mode>", mode);
            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetFirstRunFilePath());
        }

        /// <summary>
        /// mode takes the last &lt;mode&gt; text; Int32.Parse throws on text that is not a whole
        /// number in Int32 range. The result is true when the file exists and yields any node, so
        /// it can be true with mode unchanged.
        /// </summary>
        public static bool GetFirstRunData(ref int mode)
        {
            XmlTextReader reader;
            string inode = "";
            bool exist = false;

            if (DiskFileExist(firstrun))
            {
                //open xml file
                reader = new XmlTextReader(AppDataPathFile(firstrun));
                if (reader != null)
                {
                    reader.XmlResolver = null;
                    //read xml file to end
                    while (reader.Read())
                    {
                        exist = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (inode == "mode")
                                {
                                    mode = Int32.Parse(reader.Value);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return exist;
        }

        /// <summary>
        /// Same reading pattern as GetFirstRunData, applied to service.xml written by
        /// StoreServiceData.
        /// </summary>
        public static bool GetServiceData(ref int mode)
        {
            XmlTextReader reader;
            string inode = "";
            bool exist = false;

            if (DiskFileExist(serviceFile))
            {
                //open xml file
                reader = new XmlTextReader(AppDataPathFile(serviceFile));
                if (reader != null)
                {
                    reader.XmlResolver = null;
                    //read xml file to end
                    while (reader.Read())
                    {
                        exist = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (inode == "mode")
                                {
                                    mode = Int32.Parse(reader.Value);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return exist;
        }

        /// <summary>
        /// Same reading pattern, applied to running.xml written by StoreIsRunning.
        /// </summary>
        public static bool GetRunningData(ref int mode)
        {
            XmlTextReader reader;
            string inode = "";
            bool exist = false;

            if (DiskFileExist(runningFile))
            {
                //open xml file
                reader = new XmlTextReader(AppDataPathFile(runningFile));
                if (reader != null)
                {
                    reader.XmlResolver = null;
                    //read xml file to end
                    while (reader.Read())
                    {
                        exist = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                inode = reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (inode == "mode")
                                {
                                    mode = Int32.Parse(reader.Value);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                    //close file
                    reader.Close();
                }
            }
            return exist;
        }

        public static string GetLastScanFilePath()
        {
            return AppDataPathFile(lastScanFile);
        }

        public static string GetFirstRunFilePath()
        {
            return AppDataPathFile(firstrun);
        }

        /// <summary>
        /// For example, suffix 02 gives Data\scheduler02.xml.
        /// </summary>
        public static string GetScheduleFilePath(string suffix)
        {
            return AppDataPathFile(schedulerFile + suffix + ".xml");
        }

        public static string GetServiceFilePath()
        {
            return AppDataPathFile(serviceFile);
        }

        public static string GetSettingsFilePath()
        {
            return AppDataPathFile(settingsFile);
        }

        public static string GetRunningFilePath()
        {
            return AppDataPathFile(runningFile);
        }

        public static string GetUpdateFilePath()
        {
            return AppDataPathFile(updateFile);
        }

        /// <summary>
        /// Writes setting1 through setting3 from bconfig in order, index i becoming setting{i+1}:
        /// &lt;xml&gt;&lt;setting1&gt;1&lt;/setting1&gt;&lt;setting2&gt;1&lt;/setting2&gt;&lt;setting3&gt;0&lt;/setting3&gt;&lt;/xml&gt;.
        /// Any existing settings.xml is replaced.
        /// </summary>
        public static void SetDefaultSettings()
        {
            string xml = "<xml>";

            bool[] bconfig = { true, true, false };

            for (int i = 0; i < bconfig.Length; i++)
            {
                xml += String.Format("<setting{0:0}>", i + 1) + (bconfig[i] ? "1" : "0") + String.Format("</setting{0:0}>", i + 1);
            }
            xml += "</xml>";

            XmlDocument document = new XmlDocument();

            document.LoadXml(xml);

            document.Save(GetSettingsFilePath());
        }

        /// <summary>
        /// Checks the same path DiskFileExist would; like every path helper, it creates the Data
        /// folder if it is missing.
        /// </summary>
        public static bool CheckRunningFilePath()
        {
            return File.Exists(AppDataPathFile(runningFile));
        }

        public static bool CheckFirstRunFilePath()
        {
            return File.Exists(AppDataPathFile(firstrun));
        }

        public static bool CheckSettingsFilePath()
        {
            return File.Exists(AppDataPathFile(settingsFile));
        }
    }
}
