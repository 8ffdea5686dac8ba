/*
 * Holds the setup configuration (key, machine name, database path and disabled channels) as XML in
 * configuration.xml under the application base directory. Save writes a copy whose key is
 * encrypted with Encryption. Get reads the file back and decrypts the key. Get returns a fresh
 * default instance when the file is missing, has the wrong shape or fails to read. Validate needs
 * both an existing database file and a key matching the built-in product key, ignoring case.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Website.MonitorDataService
{
    public class SetupProperties
    {


        /// <summary>
        /// Private fields such as the serializer, the path and productKey are not written by
        /// XmlSerializer. Only the public fields reach the file.
        /// </summary>
        private XmlSerializer serializer;
        private string configurationPath;

        public string Key;
        public string MachineName;
        public string DatabasePath;
        public DisabledChannel[] DisabledChannels;

        private string productKey = "YOUR-PRODUCT-KEY";

        public SetupProperties()
        {
            serializer = new XmlSerializer(typeof(SetupProperties));
            configurationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration.xml");
        }

        public void Save()
        {
            TextWriter textWriter = new StreamWriter(configurationPath);

            // Serializing a copy leaves this instance's Key in plain text. A null Key makes
            // Encrypt throw before anything is written.
            SetupProperties test=new SetupProperties();
            test.Key = Encryption.Encrypt(this.Key);
            test.MachineName = this.MachineName;
            test.DatabasePath = this.DatabasePath;
            test.DisabledChannels = this.DisabledChannels;
            // Serialize our configuration into our file:
            serializer.Serialize(textWriter, test);
            textWriter.Close();
        }

        /// <summary>
        /// Returns a new object rather than filling this one, hence the new SetupProperties().Get()
        /// pattern at call sites.
        /// </summary>
        public SetupProperties Get()
        {
            // Before setup has saved anything there is no file: defaults, with no database path.
            if (!File.Exists(configurationPath))
                return new SetupProperties();
            FileStream fileReader = File.OpenRead(configurationPath);
            XmlTextReader reader = new XmlTextReader(fileReader);
            // With DTDs prohibited and no resolver, the reader will not fetch external entities or
            // DTDs.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            
            try
            {
                // CanDeserialize checks that the root element matches this type. If not, control
                // falls through to the defaults.
                bool couldRead = serializer.CanDeserialize(reader);

                if (couldRead)
                {

                    SetupProperties deSerializedObject=(SetupProperties)serializer.Deserialize(reader);
                    // A missing or bad Key makes Decrypt throw. The catch then turns the whole
                    // read into defaults.
                    deSerializedObject.Key = Encryption.Decrypt(deSerializedObject.Key);
                    
                    // Closed here because this path returns early; the closes below serve the
                    // other paths.
                    reader.Close();//read in
                    fileReader.Close();//File
                    
                    return deSerializedObject;
                }
            }
            catch (Exception ex)
            {
                
            }
            reader.Close();//read in
            fileReader.Close();//File

            return new SetupProperties();
        }


        public Boolean Validate()
        {
            Boolean valid = false;

            // Both checks must pass. A null or missing path fails File.Exists, so the key is not
            // checked.
            if (ValidateDBPath(this.DatabasePath))
            {
                if (!IsValidKey(this.Key))
                {
                    //key not valid
                    valid = false;
                }
                else
                {
                    //valid key and valid dbpath
                    valid = true;
                }
            }
            else
            {
                valid = false;
            }

            return valid;
        }       

        /// <summary>
        /// Validates the database path
        /// </summary>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        public Boolean ValidateDBPath(string dbPath)
        {
            Boolean isDBValid = File.Exists(dbPath);            

            return isDBValid;
        }

        /// <summary>
        /// Validates the key
        /// </summary>
        /// <param name="pKey"></param>
        /// <returns></returns>
        public Boolean IsValidKey(string pKey)
        {
            // The comparison ignores case; a null pKey throws NullReferenceException.
            if (pKey.ToUpper() == productKey.ToUpper()) // match
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public class DisabledChannel
    {
        public int DeviceAddress;
        public string ChannelName;
        public DisabledChannel() { }
        
    }
    
}
