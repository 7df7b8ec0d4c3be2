/*
 * Copies one audio device's processing-object registrations between registry locations.
 * ReadRegistryHKR scans the 64-bit HKLM audio class key for the device instance whose
 * MatchingDeviceId contains the target ID. It flattens that instance's COM class values and
 * AudioEngine processing-object values into RegistryItem records, each holding a key path, value
 * name, type string and value text. WriteRegistry replays any such list under a chosen hive,
 * creating keys as needed and turning type strings into RegistryValueKind. Two private readers
 * build the same records from a comma-separated text file or an XML file, and every method writes
 * to the log opened by the constructor.
 */
using Helper;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;


namespace AutoRegistryUpdate
{
    class RegistryHelper
    {
        /// <summary>
        /// Shared by every method for progress lines, errors and the final dump of read records; it
        /// only exists once the constructor has run.
        /// </summary>
        Helper.SimpleLog simpleLog;

        public RegistryHelper(string logFilename, string targetDeviceID)
        {
            // Path.GetTempPath ends with a directory separator, so plain concatenation places the
            // log directly inside the temp folder.
            string logFilePath = Path.GetTempPath() + logFilename;
            simpleLog = new Helper.SimpleLog(logFilePath, "Target Device ID: " + targetDeviceID);
            simpleLog.WriteLine("------------------------------------------------------");
        }

        /// <summary>
        /// Reads and parses registry items from an Auto Registry Update text (.txt) file.
        /// </summary>
        /// <param name="txtFilePath">The file path to the Auto Registry Update text file.</param>
        /// <returns>A list of RegistryItem objects parsed from the text file. 
        /// Lines commented out are skipped.</returns>
        private List<RegistryItem> readAutoRegistryTxt(string txtFilePath)
        {
            List<RegistryItem> registryItems = new List<RegistryItem>();
            // ReadAllLines loads the whole file at once; a missing file throws to the caller
            // instead of yielding an empty list.
            string[] lines = File.ReadAllLines(txtFilePath);
            if (lines.Length == 0)
                return registryItems;

            foreach (var line in lines)
            {
                // Split on every comma with no quoting; only fields 1 to 4 are used, so any sixth
                // or later field is ignored.
                var items = line.Split(',');
                if (items.Length < 5)
                    continue;
                // Field 0 is only checked for the ';' marker and is otherwise unused:
                // 'x,Audio\Key,Name,REG_SZ,abc' gives key 'Audio\Key', name 'Name', type 'REG_SZ',
                // value 'abc', while ';x,Audio\Key,Name,REG_SZ,abc' is skipped.
                if (items[0].StartsWith(";")) // Comment out.
                    continue;

                // The text format has no description field, so it is set to empty.
                var regItem = new RegistryItem(items[1], items[2], items[3], items[4], "");
                registryItems.Add(regItem);
            }

            return registryItems;
        }

        /// <summary>
        /// Reads registry items from an Auto Registry Update XML file by parsing 
        /// specific XML nodes.
        /// </summary>
        /// <param name="xmlFilePath">The file path to the XML file containing the 
        /// autoregistry data.</param>
        /// <param name="nodesPath">The XPath expression used to select the target nodes 
        /// in the XML file.</param>
        /// <remarks>
        /// This method is tailored for parsing XML files in a specific format used 
        /// by AutoRegistryUpdate. It assumes that the structure of the registry 
        /// items within the XML is fixed and known.
        /// </remarks>
        private List<RegistryItem> readAutoRegistryXml(string xmlFilePath, string nodesPath)
        {
            List<RegistryItem> registryItems = new List<RegistryItem>();

            // Load xml doc.
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlFilePath);
            // An XPath that matches nothing gives an empty node list and so an empty result; a
            // malformed file makes Load throw first.
            XmlNodeList xmlItems = xmlDoc.SelectNodes(nodesPath);
            foreach (XmlElement item in xmlItems)
            {
                string key = "", name = "", type = "", value = "", description = "";
                // Each selected node acts as a container: every child element becomes one
                // RegistryItem, built from that child's own Key, Name, Type, Value and Description
                // elements.
                foreach (XmlElement itemNode in item.ChildNodes)
                {
                    foreach (XmlElement element in itemNode)
                    {
                        if (element.Name == "Key") key = element.InnerText;
                        else if (element.Name == "Name") name = element.InnerText;
                        else if (element.Name == "Type") type = element.InnerText;
                        if (element.Name == "Value") value = element.InnerText;
                        else if (element.Name == "Description") description = element.InnerText;
                    }

                    var regItem = new RegistryItem(key, name, type, 
                        value, description);
                    registryItems.Add(regItem);
                }
            }

            return registryItems;
        }

        /// <summary>
        /// Writes specified registry items to a given base registry key.
        /// </summary>
        /// <param name="baseKey">The base registry key where registry items will be written.</param>
        /// <param name="registryItems">A list of registry items to be written.</param>
        /// <returns>True if write operation succeeded</returns>
        public bool WriteRegistry(Microsoft.Win32.RegistryHive baseKey, List<RegistryItem> registryItems)
        {
            string keyPath;
            RegistryValueKind valueType = RegistryValueKind.String;
            string keyValueName = "";
            object newKeyValue = null;
            foreach (RegistryItem registryItem in registryItems)
            {
                keyPath = registryItem.Key;
                keyValueName = registryItem.Name;
                // Type strings are matched exactly and case-sensitively against the three
                // supported kinds.
                if (registryItem.Type == "REG_EXPAND_SZ")
                    valueType = RegistryValueKind.ExpandString;
                else if (registryItem.Type == "REG_SZ")
                    valueType = RegistryValueKind.String;
                else if (registryItem.Type == "REG_DWORD")
                    valueType = RegistryValueKind.DWord;

                // The 64-bit view is requested explicitly so a 32-bit process writes the same keys
                // a 64-bit one would rather than a redirected copy; the subkey is opened writable
                // because SetValue needs write access.
                RegistryKey nkey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    baseKey, RegistryView.Registry64).OpenSubKey(keyPath, true);
                if (nkey == null)
                { 
                    // CreateSubKey builds every missing level of the path, e.g.
                    // 'CLSID\{guid}\InProcServer32' when neither the GUID key nor its child exists
                    // yet.
                    nkey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        baseKey, RegistryView.Registry64).CreateSubKey(keyPath, true);
                }
                if (valueType == RegistryValueKind.DWord)
                {
                    // A '0x' or '0X' prefix selects base 16, which accepts the prefix: '0x10'
                    // gives 16. Otherwise the text is parsed as decimal, as ReadRegistryHKR
                    // produces it: stored data 0xFFFFFFFF is read back as -1, written as '-1',
                    // parsed to -1, and stored as the same bits. Text that parses as neither
                    // throws.
                    if(registryItem.Value.Contains("0x") || registryItem.Value.Contains("0X"))
                        newKeyValue =
                       Convert.ToInt32(registryItem.Value, 16);
                    else
                        newKeyValue =
                       Convert.ToInt32(registryItem.Value);
                    nkey.SetValue(keyValueName, newKeyValue, valueType);
                }
                else {
                    // String kinds are stored as given; for REG_EXPAND_SZ any %VAR% text stays
                    // unexpanded in the stored data.
                    nkey.SetValue(keyValueName, registryItem.Value, valueType);
                }
                // Each record opens and disposes its own key, even when consecutive records share
                // a path.
                nkey.Dispose();
            }
            simpleLog.WriteLine("Write registries done!");
            // A failure such as denied access or an unparsable number throws out of the loop with
            // earlier records already written, so the method never returns false.
            return true;
        }

        /// <summary>
        /// Reads the registry settings of the Audio Processing Objects (APOs) registered for the target device.
        /// </summary>
        /// <param name="targetDeviceID">The target device ID to match.</param>
        /// <returns>A list of RegistryItem class</returns>
        public List<RegistryItem> ReadRegistryHKR(string targetDeviceID)
        {
            string keyPath, keyName, keyType, keyValue;

            // To store the registry readings of key, name, type, value
            List<RegistryItem> registryItems = new List<RegistryItem>();

            // The following registry key gets APO class definition list. 
            // The way to validate the GUID for each APO instance is to check the 
            // "MatchingDeviceId" key/value set which is unique per audio device
            // under the GUID key thru Windows APO Registrar at HKLM.
            var clsidAPOPath = @"SYSTEM\CurrentControlSet\Control\Class\{5989fce8-9cd0-467d-8a6a-5419e31529d4}";
            // Any exception in here, including the null dereference from a missing key or value, is
            // logged and thrown on to the caller, so no partial or empty list passes as complete.
            try
            {
                // The 64-bit view reads the native class key whether the process is 32- or 64-bit.
                var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                var hklmCO = hklm.OpenSubKey(clsidAPOPath);

                // Loop all APO GUIDs registered with Audio Registrar.
                var apoGuidList = hklmCO.GetSubKeyNames();
                // GetSubKeyNames returns an empty array for a key without subkeys, so the Length
                // test is the case that fires; the caller then receives an empty list.
                if (apoGuidList == null || apoGuidList.Length == 0)
                {
                    simpleLog.WriteLine("Error: Unable to find the target deivce - " + targetDeviceID);
                    return registryItems;
                }

                // Step1: Find the target APO.
                for (int i = apoGuidList.Length - 1; i >= 0; i--)
                {
                    // The scan runs from the last name GetSubKeyNames returns backwards, so if
                    // several instances match, the one listed last wins; 'Properties' and
                    // 'Configuration' are not device instances and are skipped.
                    var apoGuid = apoGuidList[i];
                    if (apoGuid == "Properties" || apoGuid == "Configuration")
                        continue;
                    var apo = hklmCO.OpenSubKey(apoGuid);
                    try
                    {
                        var matchingDeviceId = apo.GetValue("MatchingDeviceId")?.ToString();
                        // Contains is a case-sensitive substring test, so a stored ID that merely
                        // includes the target ID, with extra text around it, still matches.
                        if (matchingDeviceId != null && matchingDeviceId.Contains(targetDeviceID))
                        {
                            simpleLog.WriteLine("Found the APO matching Device ID: " + apo.Name);

                            // Step2: read all registries from HKLM hive.
                            foreach (string clsidName in apo.OpenSubKey
                                (@"Classes\CLSID").GetSubKeyNames())
                            {
                                // Each class key yields three records whose paths drop the
                                // 'Classes\' prefix, so writing them under HKEY_CLASSES_ROOT
                                // recreates the registration at HKCR\CLSID\{guid}.
                                using (var regCLSID = apo.OpenSubKey(
                                    @"Classes\CLSID\" + clsidName))
                                {
                                    keyPath = @"CLSID\" + clsidName;
                                    keyName = "";
                                    keyType = "REG_SZ";
                                    // An empty value name reads the key's default value.
                                    keyValue = regCLSID.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"CLSID\" + clsidName + @"\InProcServer32";
                                    keyName = "";
                                    keyType = "REG_EXPAND_SZ";
                                    // GetValue without options returns REG_EXPAND_SZ data with
                                    // environment variables already expanded, so this record
                                    // carries the resolved path even though it is typed
                                    // REG_EXPAND_SZ.
                                    keyValue = regCLSID.OpenSubKey(
                                        @"InProcServer32").GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"CLSID\" + clsidName + @"\InProcServer32";
                                    keyName = "ThreadingModel";
                                    keyType = "REG_SZ";
                                    keyValue = regCLSID.OpenSubKey(
                                        @"InProcServer32").GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));
                                }
                            }

                            foreach (string apoName in apo.OpenSubKey(
                                @"AudioEngine\AudioProcessingObjects").GetSubKeyNames())
                            {
                                // Each processing-object key yields twelve records in this fixed
                                // order; only these named values are copied and any other value
                                // under the key is not.
                                using (var regAPO = apo.OpenSubKey(
                                    @"AudioEngine\AudioProcessingObjects\" + apoName))
                                {
                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "FriendlyName";
                                    keyType = "REG_SZ";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "Copyright";
                                    keyType = "REG_SZ";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MajorVersion";
                                    keyType = "REG_DWORD";
                                    // DWORD data comes back as an int, so ToString gives signed
                                    // decimal text such as '3' or '-1', which WriteRegistry parses
                                    // back through its decimal branch.
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MinorVersion";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "Flags";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MinInputConnections";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MaxInputConnections";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MinOutputConnections";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MaxOutputConnections";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "MaxInstances";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "NumAPOInterfaces";
                                    keyType = "REG_DWORD";
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));

                                    keyPath = @"AudioEngine\AudioProcessingObjects\" + apoName;
                                    keyName = "APOInterface0";
                                    keyType = "REG_SZ";
                                    // Only the first interface entry is read, whatever count
                                    // NumAPOInterfaces holds.
                                    keyValue = regAPO.GetValue(keyName).ToString();
                                    registryItems.Add(new RegistryItem(
                                        keyPath, keyName, keyType, keyValue, ""));
                                }
                            }
                            // Stops after the first matching instance; the finally block still
                            // disposes it.
                            break;
                        }
                    }
                    finally { if (apo != null) apo.Dispose(); }
                }
            }
            catch (Exception e)
            {
                simpleLog.WriteLine("Error: Unable to read the APO registrations - " + e.Message);
                throw;
            }

            foreach (RegistryItem item in registryItems)
            {
                // One line per record in key,name,type,value order, matching fields 1 to 4 of the
                // text format, then a blank line after the list.
                simpleLog.WriteLine(item.Key + "," + item.Name + "," + item.Type + "," + item.Value);
            }
            simpleLog.WriteLine("");

            return registryItems;
        }
    }
}
