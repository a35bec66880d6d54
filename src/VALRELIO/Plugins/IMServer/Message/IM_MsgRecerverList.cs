/*
 * Collects message receivers as platform/user ID pairs and serializes them into a compact XML
 * recipient list. Callers add receivers through any AddReceiver overload, then ToXmlString groups
 * them by platform ID and writes one element per platform holding a comma-separated list of user
 * IDs.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Xml; 

namespace VALRELIO.IM.Message
{
    public class IM_MsgRecerverList
    {
        /// <summary>
        /// Holds IM_UserUUID entries in insertion order; duplicates are kept and appear again in
        /// the output.
        /// </summary>
        public System.Collections.ArrayList Arr = new System.Collections.ArrayList();
        public void AddReceiver(IM_UserUUID receiver)
        {
            Arr.Add(receiver);
        }
        public void AddReceiver(long nPlatID ,long nUserID )
        {
            IM_UserUUID receiver = new IM_UserUUID();
            receiver.nPlatID = nPlatID;
            receiver.nUserID = nUserID;
            Arr.Add(receiver);
        }
        public void AddReceiver(long nPlatID, string strUserCode)
        {

            IM_UserUUID receiver = new IM_UserUUID();
            receiver.nPlatID = nPlatID;
            receiver.strUserCode = strUserCode;
            Arr.Add(receiver);
        }
        internal string ToXmlString()
        {
            string strXmlString = "";
            try
            {
                // Maps nPlatID to a comma-joined string of user IDs; e.g. receivers (1,10),
                // (1,11), (2,5) give 1→"10,11" and 2→"5".
                Hashtable ht = new Hashtable();
                 foreach (IM_UserUUID  p in Arr)
                 {
                     if (false == ht.ContainsKey(p.nPlatID))
                     {
                         ht.Add(p.nPlatID, p.nUserID.ToString());
                     }
                     else
                     {
                         ht[p.nPlatID] = ht[p.nPlatID] + "," + p.nUserID.ToString();
                     }
                 }

                 XmlWriterSettings settings = new XmlWriterSettings();
                 settings.Encoding = Encoding.ASCII;
                 settings.OmitXmlDeclaration = true;
                 // Output yields, for the example above, <TO><USR SID="1">10,11</USR><USR
                 // SID="2">5</USR></TO>, with element order following Hashtable enumeration rather
                 // than insertion.
                 System.IO.MemoryStream mstm = new System.IO.MemoryStream();
                 XmlWriter writer = XmlWriter.Create(mstm, settings);
                 writer.WriteStartElement("TO");
                 foreach (DictionaryEntry kvp in ht)
                 {
                     writer.WriteStartElement("USR");
                     writer.WriteAttributeString("SID", kvp.Key.ToString());
                     writer.WriteString(kvp.Value.ToString());
                     writer.WriteEndElement();
                 }
                 writer.WriteEndElement();
                 // Flush is required before reading the stream, otherwise buffered output may be
                 // missing.
                 writer.Flush();
                 strXmlString =
                     new string(Encoding.ASCII.GetChars(mstm.ToArray()));
                 return strXmlString;

            }
            catch (Exception vE)
            { 
               // Errors are only logged to the console; the caller receives whatever strXmlString
               // held when the exception occurred.
               Console.WriteLine(vE.ToString());
            }
            return strXmlString;
        }
    }
}
