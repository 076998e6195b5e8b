using Microsoft.BizTalk.Component.Interop;
using Microsoft.BizTalk.Message.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Data.SqlClient;
namespace EvreRo.Msg.Input.Pipeline.Utils
{
    [ComponentCategory(CategoryTypes.CATID_PipelineComponent)]
    [Guid("2a86d48b-a784-4475-8613-3497a3c23bc6")]
    [ComponentCategory(CategoryTypes.CATID_Any)]
    public class MsgUtils : Microsoft.BizTalk.Component.Interop.IComponent, IBaseComponent, IPersistPropertyBag, IComponentUI
    {
        private string _connString;
        public string connString { get{ return _connString; } set { _connString = value; } }

        private string _table;
        public string table { get { return _table; } set { _table = value; } }

        private string _fieldFilePath;
        public string fieldFilePath { get { return _fieldFilePath; } set { _fieldFilePath = value; } }

        private string _fieldkey;
        public string fieldkey { get { return _fieldkey; } set { _fieldkey = value; } }

        private string _valuekey;
        public string valuekey { get { return _valuekey; } set { _valuekey = value; } }

        #region IBaseComponent Members

        [Browsable(false)]
        public String Name { get { return "EvreRo Message Input Utility"; } }
        [Browsable(false)]
        public String Version { get { return "1.0.0.0"; } }
        [Browsable(false)]
        public String Description { get { return "Create backup input file from configurable DB"; } }

        #endregion // IBaseComponent Members        

        #region IPersistPropertyBag Members
        /******************************************************************************************************
         * This function is run when the component is serialized.  It returns the classid of the component as *
         * declared on the .cs file                                                                            *
         ******************************************************************************************************/
        public void GetClassID(out Guid classid) { classid = new Guid(@"2a86d48b-a784-4475-8613-3497a3c23bc6"); }

        public void InitNew() { }


        /*******************************************************************************************************
       * This function is run when an instance of your custom pipeline component created .  Any custom *
       * property serialized during design time will be extracted *
        ********************************************************************************************************/
        public virtual void Load(IPropertyBag pb, int errlog)
        {
            object val = null;

            val = ReadPropertyBag(pb, @"connString");
            if (val != null)
            {
                _connString = (string)val;
            }
            val = ReadPropertyBag(pb, @"table");
            if (val != null)
            {
                _table = (string)val;
            }
            val = ReadPropertyBag(pb, @"fieldFilePath");
            if (val != null)
            {
                _fieldFilePath = (string)val;
            }
            val = ReadPropertyBag(pb, @"fieldkey");
            if (val != null)
            {
                _fieldkey = (string)val;
            }
            val = ReadPropertyBag(pb, @"valuekey");
            if (val != null)
            {
                _valuekey = (string)val;
            }
        }


        /***********************************************************************************
        ** This function is run when the component is serialized, following design-time   *
        ** property modification.  It provides a mechansim by which you can store your    *
        ** custom property. Save your configuration properties here.                       *
        ************************************************************************************/
        public virtual void Save(IPropertyBag pb, bool fClearDirty, bool fSaveAllProperties)
        {
            WritePropertyBag(pb, @"connString", this.connString);
            WritePropertyBag(pb, @"table", this.table);
            WritePropertyBag(pb, @"fieldFilePath", this.fieldFilePath);
            WritePropertyBag(pb, @"fieldkey", this.fieldkey);
            WritePropertyBag(pb, @"valuekey", this.valuekey);
        }



        /***********************************************************************************
         * This is an IPropertyBag method. Do not modify                                   *
         *                                                                                 *
         ***********************************************************************************/
        public object ReadPropertyBag(IPropertyBag pb, string propName)
        {
            object val = null;
            try
            {
                pb.Read(propName, out val, 0);
            }
            catch (ArgumentException)
            {
                return val;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.Message);
            }
            return val;
        }

        /***********************************************************************************
         * This is an IPropertyBag method. Do not modify                                   *
         *                                                                                 *
         ***********************************************************************************/
        public void WritePropertyBag(IPropertyBag pb, string propName, object val)
        {
            try
            {
                pb.Write(propName, ref val);
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.Message);
            }
        }

        #endregion // IPersistPropertyBag Members

        #region IComponentUI Members


        [Browsable(false)]
        public IntPtr Icon
        {
            get { return System.IntPtr.Zero; }
        }

        /****************************************************************************************************
       * This functions allows you to validate object before the component is used.  Use this function *
       * to validate the configuration setting of your pipeline component                                  *
       ******************************************************************************************************/

        public System.Collections.IEnumerator Validate(object obj)
        {
            return null;
        }
        #endregion

        #region Execute Code
        public IBaseMessage Execute(IPipelineContext pc, IBaseMessage inmsg)
        {
            Stream strmOrig = inmsg.BodyPart.Data;
            IBaseMessageContext context = inmsg.Context;
            // A property missing from the context reads as null; a missing file name then fails in
            // the try block below and is logged like any other backup failure.
            string portIN = (string)context.Read("ReceivePortName", "http://schemas.microsoft.com/BizTalk/2003/system-properties");
            string fileIN = (string)context.Read("ReceivedFileName", "http://schemas.microsoft.com/BizTalk/2003/system-properties");
            // Any failure in lookup or writing is logged and swallowed, so a backup problem never
            // stops the message from being returned.
            try
            {
                // Only the file name is kept; the folder part of the received path is dropped so
                // the backup lands directly inside each configured folder.
                FileInfo fi = new FileInfo(fileIN);
                fileIN = fi.Name;
                // Backup only runs when all five design-time settings are non-empty; otherwise the
                // message passes through with no database access.
                if (!string.IsNullOrEmpty(connString) && !string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(fieldFilePath) && !string.IsNullOrEmpty(fieldkey) && !string.IsNullOrEmpty(valuekey))
                {
                    string fileContent = string.Empty;
                    // The original data stream is read for the backup, separate from the
                    // BodyPart.Data stream saved above, which is what gets passed on.
                    using (StreamReader objReader = new StreamReader(inmsg.BodyPart.GetOriginalDataStream()))
                    {
                        fileContent = objReader.ReadToEnd();
                    }
                    CreateFileBackup(fileContent, connString, table, fieldFilePath, fieldkey, valuekey, fileIN);
                }
            }
            catch (Exception ex)
            {
                using (EventLog log = new EventLog())
                {
                    log.Source = "EvreRo Msg Pipeline";
                    log.WriteEntry("error: " + ex.Message, EventLogEntryType.Error);
                }
            }
            // The body stream is put back and rewound so the next pipeline stage reads the message
            // from the start, unchanged by the backup read above.
            inmsg.BodyPart.Data = strmOrig;
            inmsg.BodyPart.Data.Position = 0;
            return inmsg;
        }

        /// <summary>
        /// Looks up the backup folder list for the given key and writes the content to each folder
        /// under fileName.
        /// </summary>
        public void CreateFileBackup(string msgInput, string connString, string table, string columnResult, string columnKey, string key, string fileName)
        {
            SqlCommand cmd = new SqlCommand();
            SqlConnection con = new SqlConnection(connString);
            cmd.Connection = con;
            // Table and column names cannot be SQL parameters, so they are bracket-quoted; only
            // the key value goes in as a parameter.
            cmd.CommandText = "SELECT " + QuoteName(columnResult) + " FROM " + QuoteName(table) + " WHERE " + QuoteName(columnKey) + "=@keyId";
            cmd.Parameters.AddWithValue(@"@keyId", key);
            string filePathBackup = "";
            using (con)
            {
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row overwrites the previous value, so when several rows match the key only
                        // the last one read is used; with no match the value stays empty and no file is
                        // written.
                        filePathBackup = dr[0].ToString();
                    }
                    dr.Close();
                }
                con.Close();
            }
            // A semicolon-separated value yields one backup per folder, e.g. "C:\a;D:\b" writes
            // the same content to C:\a\name and D:\b\name. Empty entries are skipped.
            string[] splitPath = filePathBackup.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string path in splitPath)
            {
                CreateFile(msgInput, path, fileName);
            }
        }

        /// <summary>
        /// Wraps each dot-separated part in brackets, doubling any inner "]". Already bracketed
        /// parts are unwrapped first so they are not quoted twice, e.g. "dbo.[My]]Tab]" becomes
        /// "[dbo].[My]]Tab]". A null name is returned as is.
        /// </summary>
        private static string QuoteName(string name)
        {
            if (name == null)
            {
                return name;
            }
            // Splitting on every dot also splits a dot inside a bracketed part.
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                {
                    part = part.Substring(1, part.Length - 2).Replace("]]", "]");
                }
                parts[i] = "[" + part.Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Writes msgInput as UTF-8 to filePath joined with fileName by a backslash.
        /// </summary>
        public void CreateFile(string msgInput, string filePath, string fileName)
        {
            string fullFileName = filePath + "\\" + fileName;
            // File.Create overwrites an existing file of the same name in that folder.
            using (FileStream fs = File.Create(fullFileName))
            {
                // GetBytes writes no byte-order mark (the true flag only shapes GetPreamble), so
                // each backup file holds exactly the text's UTF-8 bytes.
                Byte[] info = new UTF8Encoding(true).GetBytes(msgInput);
                fs.Write(info, 0, info.Length);
            }
        }
        #endregion
    }
}
