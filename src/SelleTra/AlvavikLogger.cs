/*
 * Writes diagnostic messages. Exception and DebugToLog messages are labelled with UTC time and
 * assembly name and version, then appended to Alvavik.log in a per-user settings directory.
 * Messages at every level also go to an attached debugger when the ConnectorOutputDebug registry
 * setting exists. WriteException first turns an exception and up to two levels of inner exceptions
 * into a small XML fragment. Write catches its own failures, so a logging problem does not reach
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Xml;
using Microsoft.Win32;
using System.Text;
using System.IO;

namespace SelleTra
{
    public static class AlvavikLogger
    {
        private const string k_registryPathSettings = @"Software\Alvavik\Settings";
        /// <summary>
        /// Limits in characters for SerializeDictionary: a key or value longer than 200000 is
        /// skipped, and serialization stops at the pair that pushes the running total past 1000000.
        /// </summary>
        private const int k_maxXmlKeyValueLength = 200000;
        private const int k_maxXmlTotalLength = 1000000;

        public static void WriteException(Level level, string message, Exception e)
        {
            // e must not be null, because DescribeException reads its Message outside Write's try
            // block.
            string description = DescribeException(message, e, level);
            Write(level, description);

        }

        public static void Write(Level level, string message)
        {
            try
            {

                // A null message, for example from SerializeDictionary given null, throws here and
                // is absorbed by the catch below, so nothing is logged.
                if (message == null)
                {
                    throw new ArgumentNullException("message");
                }
                
                if (level == Level.Exception || level == Level.DebugToLog)
                {
                    WriteRawStringToLogFile(LabelVersionAndTime(message));
                }

                OutputDebugStringIfAppropriate(message);
            }
            catch (Exception ex)
            {
                // prevent exceptions being thrown from the log file writer
                 try 
                 {
                     OutputDebugStringIfAppropriate(ex.ToString());
                 }
                 catch 
                 {
                     
                 }
            }
        }
        static readonly UnicodeEncoding s_diskStringEncoding = new UnicodeEncoding(!BitConverter.IsLittleEndian, false, false);  // unicode in the machine's byte order, no byte order mark

        /// <summary>
        /// Once the file exceeds 500000 bytes, new lines are silently dropped rather than rotated.
        /// The size is checked before writing, so the file can end slightly above the cap. The
        /// settings directory is resolved again on every write, and FileShare.Write lets other
        /// appenders open the file at the same time.
        /// </summary>
        private static void WriteRawStringToLogFile(string dataToWrite)
        {
            string logLine = dataToWrite + Environment.NewLine;
            Byte[] dataToLog = s_diskStringEncoding.GetBytes(logLine);
            string settingsDir = GetSettingsDirPath();
            const int MaxBytesInAlvavikLogFile = 500000;
            string logFileName = Path.Combine(settingsDir, "Alvavik.log");

            if (File.Exists(logFileName))
            {
                if (new FileInfo(logFileName).Length > MaxBytesInAlvavikLogFile)
                    return;
            }

            using (FileStream fs = new FileStream(logFileName, FileMode.Append, FileAccess.Write, FileShare.Write))
            {
                fs.Write(dataToLog, 0, dataToLog.Length);
            }
        }

        /// <summary>
        /// returns a path to the Alvavik settings directory.
        /// The following rules are used to determine the settings
        /// dir:
        ///     1.  Take [HKCU\Software\Alvavik\DataFiles]
        ///     If that doesn't exist..
        ///     2.  Take [%LOCALAPPDATA%\Alvavik\] 
        /// </summary>
        /// <returns></returns>
        internal static string GetSettingsDirPath()
        {
            // per user
            RegistryKey settingsRoot = Registry.CurrentUser;
            // When the registry value is absent, the default path goes through the same
            // create-and-read-only step below. When a configured path fails that step, the default
            // is returned without being created or checked.
            string settingsDir = string.Empty;
            const string SettingsDirKeyPath = @"Software\Alvavik";
            const string SettingsDirKeyValueName = "DataFiles";

            try
            {
                using (RegistryKey settingsKey = settingsRoot.OpenSubKey(SettingsDirKeyPath))
                {
                    if (settingsKey != null)
                        settingsDir = settingsKey.GetValue(SettingsDirKeyValueName) as string;
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.OutputDebugStringIfAppropriate("Error getting location of directory from registry");
            }

            if (String.IsNullOrEmpty(settingsDir))
                settingsDir = GetDefaultSettingsDirPath();

            if (!String.IsNullOrEmpty(settingsDir))
            {
                // make a go at creating it in case it doesn't already exist.  But it still might not if the read-only check fails
                try
                {
                    if (!Directory.Exists(settingsDir))
                        Directory.CreateDirectory(settingsDir);

                    DirectoryInfo settingsDirAsDirInfo = new DirectoryInfo(settingsDir);
                    // A directory marked read-only is treated as unusable even though it exists.
                    if ((settingsDirAsDirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        AlvavikLogger.OutputDebugStringIfAppropriate("Directory " + settingsDir + " is read-only, using default directory");
                        settingsDir = GetDefaultSettingsDirPath();
                    }


                }
                catch (Exception e)
                {
                    AlvavikLogger.OutputDebugStringIfAppropriate("Error creating directory: " + settingsDir);
                    AlvavikLogger.OutputDebugStringIfAppropriate("Reverting to default data file directory");
                    settingsDir = GetDefaultSettingsDirPath();
                }
            }
            else
            {
                settingsDir = GetDefaultSettingsDirPath();
            }

            return settingsDir;
        }


        private static string GetDefaultSettingsDirPath()
        {
            // The result always ends in a backslash, so callers can combine it with a file name.
            return Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData)+ @"\Alvavik\";
        }


        /// <summary>
        /// Keys become XML element names and null stack traces become "NULL" in
        /// SerializeDictionary. Inner exceptions deeper than two levels are not recorded.
        /// </summary>
        private static string DescribeException(string descriptionHint, Exception e, Level level)
        {
            var exceptionInfo = new Dictionary<string, string>();

            exceptionInfo.Add("DescriptionHint", descriptionHint);
            exceptionInfo.Add("Level", Enum.GetName(typeof(Level), level));
            exceptionInfo.Add("Message", e.Message);
            exceptionInfo.Add("Type", e.GetType().Name);
            exceptionInfo.Add("StackTrace", e.StackTrace);
            if (e.InnerException != null)
            {
                exceptionInfo.Add("InnerMessage", e.InnerException.Message);
                exceptionInfo.Add("InnerStackTrace", e.InnerException.StackTrace);
                if (e.InnerException.InnerException != null)
                {
                    exceptionInfo.Add("InnerInnerMessage", e.InnerException.InnerException.Message);
                    exceptionInfo.Add("InnerInnerStackTrace", e.InnerException.InnerException.StackTrace);
                }
            }

            return SerializeDictionary(exceptionInfo);
         }



        /// <summary>
        /// Returns one &lt;Exception&gt; element with a child per pair and no XML declaration, so
        /// {"Type":"IOException"} gives
        /// "&lt;Exception&gt;&lt;Type&gt;IOException&lt;/Type&gt;&lt;/Exception&gt;". Keys must be
        /// valid XML names, or CreateElement throws. A null dictionary gives null.
        /// </summary>
        public static string SerializeDictionary(Dictionary<string, string> dictIn)
        {   
            if (dictIn == null)
            {
                return null;
            }


            XmlDocument doc = new XmlDocument();
            XmlElement exceptionNode = doc.CreateElement("Exception");
            int currentLength = 0;

            foreach (KeyValuePair<string, string> kvp in dictIn)
            {
                string valueString = kvp.Value;
                var valueLength = valueString != null ? valueString.Length : 0;
                // The total is updated before the size checks, so a pair skipped for being too
                // long still counts toward the 1000000 limit.
                currentLength += kvp.Key.Length + valueLength;

                // if either is too long, ignore the key value pair.  
                if (kvp.Key.Length > k_maxXmlKeyValueLength)
                    continue;

                if (valueLength > k_maxXmlKeyValueLength)
                    continue;

                if (currentLength > k_maxXmlTotalLength)
                    break;

                XmlElement item = doc.CreateElement(kvp.Key);
                item.AppendChild(doc.CreateTextNode(valueString ?? "NULL"));
                exceptionNode.AppendChild(item);
            }

            doc.AppendChild(exceptionNode);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
            xmlWriterSettings.OmitXmlDeclaration = true;
            StringBuilder sb = new StringBuilder();
            XmlWriter xmlWriter = XmlWriter.Create(sb, xmlWriterSettings);
            if (doc.DocumentElement != null)
                doc.DocumentElement.WriteTo(xmlWriter);
            // Flush moves the written element into sb before it is read.
            xmlWriter.Flush();
            return sb.ToString();
        }

        private static string LabelVersionAndTime(string line)
        {
            // use UTC so that you can compare times from the logs of two machines that are in different time zones
            string timeNow = DateTime.UtcNow.ToString("dd/MMM/yyyy HH:mm:ss.ffff");
           AssemblyName asmName =  Assembly.GetExecutingAssembly().GetName();
           string assemblyName = asmName.Name;
           Version asmVersion = asmName.Version;
           return "[" + timeNow + "] " + assemblyName + "-" + asmVersion + ": " + line;
        }

        /// <summary>
        /// Looked up once on first use and cached for the process lifetime, so a later change to
        /// the registry setting has no effect.
        /// </summary>
        static bool? s_printDebug = null;
            

        const int k_maxCharsPerDebugLine = 200;
        // this setting helps dbgview not get confused by output exceeding 1024 chars per line
        internal static void OutputDebugStringIfAppropriate(string nonLabeledMessage)
        {
            if (s_printDebug == null)
                s_printDebug = GetRegSetting("ConnectorOutputDebug") != null;

            // The label is built before the enabled check, so each call pays for it even when
            // output is off.
            string message = LabelVersionAndTime(nonLabeledMessage);

            if (!s_printDebug.Value)
                return;


            // Splits the labelled message into pieces of at most 200 characters, so 450 characters
            // go out as 200, 200 and 50.
            for (int i = 0; i < message.Length; )
            {
                int len = Math.Min(k_maxCharsPerDebugLine, message.Length - i);

                String submessage = message.Substring(i, len);


                Debugger.Log(1, "", submessage);

                i += len;
            }
        }


        /// <summary>
        /// If the HKLM settings key exists, HKCU is not consulted even when HKLM lacks the value.
        /// Only string values count, so a DWORD returns null and leaves debug output off.
        /// </summary>
        private static string GetRegSetting(string settingName)
        {
            using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(k_registryPathSettings))
            {
                if (settingsKey == null)
                {
                    using (RegistryKey hkcuSettingsRoot = Registry.CurrentUser.OpenSubKey(k_registryPathSettings))
                    {
                        if (hkcuSettingsRoot == null)
                            return null;

                        return hkcuSettingsRoot.GetValue(settingName) as string;
                    }
                }
                return settingsKey.GetValue(settingName) as string;

            }
        }
    }
}
