/*
 * Builds XML message packets for the IM layer and stores them, with their receiver lists, in
 * T_IM_APP_MSG and T_IM_APP_MSG_RECEIVER. Each public send method first calls one of the private
 * Make...Packet builders. An empty packet string signals a build failure and is returned as
 * IM_INVOKE_FAIL before any database work. Most sends write through LiteDB and take an ID from
 * SequenceGenerator, which is shared by the master row and every receiver row. The _Runtime
 * methods instead write through a SqlConnection in one transaction and let the database assign the
 * ID. The bIsUserCode overloads first run UserCodeToUserId, which rewrites the sender ID and the
 * receiver list in place from user codes, and DBMsgCancel deletes stored messages by custom info
 * and app code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Data;
using System.Xml;
using VALRELIO.Services;
using VALRELIO.Services.GSqlWraper;
namespace VALRELIO.IM.Message
{
    /// <summary>
    /// Besides the font fragment, the class keeps no state, so one instance can serve many sends;
    /// each method builds its packet and SQL only from its arguments.
    /// </summary>
    public class AppMessageProxy
    {
        /// <summary>
        /// Raw FNT markup that WriteRaw inserts verbatim into the popup, common and plain app
        /// packets, after the receiver list and before the inner MSG element. The count-change and
        /// group packets leave it out. Because it bypasses escaping, it has to remain well-formed
        /// XML.
        /// </summary>
        private string DefaultMsgFont = "<FNT><CS>134</CS><B>0</B><U>0</U><I>0</I><S>180</S><N>宋体</N><C>0</C></FNT>";

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="recvList">接受者列表</param>
        /// <param name="strAppCode">应用编号</param>
        /// <returns></returns>
        public SendMessageResult SendCountChangeMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, string strAppCode)
        {
            // The count-change packet carries only MST 6, the app code and the receivers; an empty
            // string back means the builder caught an exception.
            string strMsgContent = MakeCountChangeMsgPacket(sender, recvList, strAppCode);
            // Length 0 is the failure signal every builder uses, so in that case nothing reaches
            // the database.
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {

                // One ID per message: it becomes F_RECID of the master row and of each receiver
                // row, linking them without reading anything back from the database.
                long nNextID = SequenceGenerator.Default.GetNextSequence("VALRELIO.IM.AppMessageID");
                Console.WriteLine(nNextID.ToString());
                // Count-change messages expire one day after sending; this overload has no
                // parameter to change that.
                int nExpireTime = 1;

                // The whole send is a single batch string: this master INSERT, then one receiver
                // INSERT per entry, separated by semicolons and run by one ExecuteNonQuery call.
                String strSQL = @"INSERT INTO T_IM_APP_MSG(F_RECID,F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) VALUES(";
                strSQL = strSQL + nNextID.ToString() + ',';
                // Times come from DateTime.Now.ToString(), so their text follows the current
                // culture's date format and must be accepted by the database as a quoted literal.
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nExpireTime).ToString() + "',";
                // F_ONLINE gets the literal true here, where the other senders write 1 or 0.
                // F_CONTENT gets two spaces, and the XML packet goes only into F_XMLContent
                // through the :F_XMLCONTENT placeholder, so its quotes and angle brackets never
                // enter the SQL text.
                strSQL = strSQL + "true," + '\'' + "  '," + ":F_XMLCONTENT);";

                // Each receiver adds a row keyed by the same nNextID; an empty Arr leaves only the
                // master insert, so the message is stored with no receivers.
                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"INSERT INTO T_IM_APP_MSG_RECEIVER VALUES(";
                    strSQL = strSQL + nNextID.ToString() + ',';
                    strSQL = strSQL + receiver.nUserID.ToString() + ',';
                    strSQL = strSQL + receiver.nPlatID.ToString() + ");";
                }

                // The lambda binds the one placeholder, registering its name without the leading
                // colon that appears in the SQL text.
                int nRet = LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_XMLCONTENT", DbType.String, strMsgContent);
                });
                // Only a positive count is success; zero or less falls through to IM_DB_ERR below,
                // the same result a thrown exception gives.
                if (nRet > 0)
                    return SendMessageResult.IM_INVOKE_SUCCESS;
            }
            catch (System.Exception ex)
            {
                // Exceptions from the sequence generator or the batch are printed to the console
                // and turned into IM_DB_ERR, never rethrown.
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }

        /// <summary>
        /// 发送消息主方法 带有userUUid及提示消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList">接受方</param>
        /// <param name="appInfo">应用信息</param>
        /// <param name="strCustomInfo">特定业务消息自定义</param>
        /// <returns></returns>
        public SendMessageResult SendCountChangeMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, string strCustomInfo)
        {
            // This overload stores through DBMsgInsert, so unlike the one above it also saves
            // strCustomInfo and the app code, the two columns DBMsgCancel matches on.
            string strMsgPacket = MakeCountChangeMsgPacket(sender, recvList, appInfo.strAppCode);
            if (strMsgPacket.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;

            // bOnlyToOnline is false and nReserveDays takes DBMsgInsert's default of 1, matching
            // the one-day expiry of the other count-change overload.
            return this.DBMsgInsert(sender, recvList, strMsgPacket, strCustomInfo, appInfo.strAppCode, false);
        }


        /// <summary>
        /// 发送普通消息
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="recvList">接受者</param>
        /// <param name="strContent">信息</param>
        /// <param name="strFromApp">应用名称</param>
        /// <param name="nReserveDays">保留天数</param>
        /// <param name="bOnlyToOnline">是否仅发给在线用户</param>
        /// <param name="bReadReply">是否需要回复</param>
        /// <param name="strAppCode">消息编号</param>
        /// <param name="strFromUserName">姓名</param>
        /// <returns></returns>
        public SendMessageResult SendCommonMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, string strContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAppCode, string strFromUserName)
        {
            // bOpenAsURL is passed as true, so every packet from this overload carries ISURL="1".
            string strMsgContent = MakeCommonMsgPacket(sender, recvList, strContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, strAppCode, strFromUserName, true);
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {

                // Same ID scheme as SendCountChangeMessage: the sequence value links the master
                // row to all receiver rows.
                long nNextID = SequenceGenerator.Default.GetNextSequence("VALRELIO.IM.AppMessageID");
                Console.WriteLine(nNextID.ToString());

                String strSQL = @"INSERT INTO T_IM_APP_MSG(F_RECID,F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) VALUES(";
                strSQL = strSQL + nNextID.ToString() + ',';
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                // nReserveDays sets the expiry: with 7 the stored expire time is seven days after
                // the send time, with 0 both times are almost equal, and a negative value puts
                // expiry before sending.
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nReserveDays).ToString() + "',";
                // Convert.ToInt32 turns the flag into 1 or 0, so bOnlyToOnline true writes
                // F_ONLINE = 1.
                strSQL = strSQL + System.Convert.ToInt32(bOnlyToOnline).ToString() + ",";
                strSQL = strSQL + '\'' + "  '," + ":F_XMLCONTENT);";

                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"INSERT INTO T_IM_APP_MSG_RECEIVER VALUES(";
                    strSQL = strSQL + nNextID.ToString() + ',';
                    strSQL = strSQL + receiver.nUserID.ToString() + ',';
                    strSQL = strSQL + receiver.nPlatID.ToString() + ");";
                }

                int nRet = LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_XMLCONTENT", DbType.String, strMsgContent);
                });
                // A count that is not positive is reported as IM_DB_ERR, not as IM_INVOKE_FAIL.
                if (nRet > 0)
                    return SendMessageResult.IM_INVOKE_SUCCESS;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }

        /// <summary>
        /// 发送普通消息 带有appInfo及提示消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList">接受者</param>
        /// <param name="appInfo"></param>
        /// <param name="msgSet"></param>
        /// <param name="strCustomInfo">特定业务消息自定义</param>
        /// <param name="strContent"></param>
        /// <returns></returns>
        public SendMessageResult SendCommonMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent)
        {
            // Builds from appInfo and msgSet instead of loose arguments. The builder accepts
            // strCustomInfo but does not write it into the packet; DBMsgInsert stores it only in
            // its own column.
            string strMsgContent = MakeCommonMsgPacket(sender, recvList, appInfo, msgSet, strCustomInfo, strContent);
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;

            // Reserve days and the online flag both come from msgSet, so the stored expiry agrees
            // with the RESERVE attribute written in the packet.
            return this.DBMsgInsert(sender, recvList, strMsgContent, strCustomInfo, appInfo.strAppCode, msgSet.bOnlyToOnline, msgSet.nReserveDays);
        }


        /// <summary>
        /// 发送普通消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="appInfo"></param>
        /// <param name="msgSet"></param>
        /// <param name="strCustomInfo">自定义ID</param>
        /// <param name="strContent">消息私体</param>
        /// <param name="bIsUserCode">是否通过userCode发送</param>
        /// <returns></returns>
        public SendMessageResult SendCommonMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent, bool bIsUserCode)
        {
            // With bIsUserCode, the IDs in sender and recvList are replaced by IDs resolved from
            // their user codes; without it they are used exactly as given.
            if (bIsUserCode)
            {
                // Rewrites sender.nUserID through ref and replaces recvList.Arr in place, so this
                // call changes the caller's receiver list.
                this.UserCodeToUserId(ref sender, recvList);

                // UserCodeToUserId sets -1 when the sender code matches no T_ORG_USER row, and in
                // that case it leaves the receivers untouched.
                if (sender.nUserID.Equals(-1))
                {
                    return SendMessageResult.IM_USER_NOT_EXIST;
                }

                // An empty list here means no receiver code matched a user, because
                // UserCodeToUserId clears Arr in that case; the send stops instead of storing a
                // message with no receivers.
                if (recvList.Arr.Count == 0)
                {
                    return SendMessageResult.IM_RECVLIST_IS_NULL;
                }
            }
            // Once codes are resolved, the regular overload does the work, so packet building and
            // storage stay in one place.
            return this.SendCommonMessage(sender, recvList, appInfo, msgSet, strCustomInfo, strContent);
        }

        /// <summary>
        /// 发送弹出消息
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="recvList">接受方</param>
        /// <param name="strUrl">内容</param>
        /// <param name="strFromApp">发送方名称</param>
        /// <param name="nReserveDays">有效期</param>
        /// <param name="bOnlyToOnline">是否仅发送在线用户</param>
        /// <param name="bReadReply">是否需要回复</param>
        /// <returns></returns>
        public SendMessageResult SendPopupMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, string strUrl, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAppCode,string strAppTitle, string strFromUserName)
        {
            // The positional popup builder gets bOpenAsURL true, so this popup packet always has
            // ISURL="1", and strUrl becomes the inner MSG text.
            string strMsgContent = this.MakeMsgPopupPacket(sender, recvList,strUrl, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, strAppCode,strAppTitle,strFromUserName, true);
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {
                // Same LiteDB write as the first SendCommonMessage signature; only the packet text
                // differs.
                long nNextID = SequenceGenerator.Default.GetNextSequence("VALRELIO.IM.AppMessageID");
                Console.WriteLine(nNextID.ToString());

                String strSQL = @"INSERT INTO T_IM_APP_MSG(F_RECID,F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) VALUES(";
                strSQL = strSQL + nNextID.ToString()+ ',';
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nReserveDays).ToString() + "',";
                strSQL = strSQL + System.Convert.ToInt32(bOnlyToOnline).ToString() + ",";
                strSQL = strSQL + '\'' + "  '," + ":F_XMLCONTENT);";

                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"INSERT INTO T_IM_APP_MSG_RECEIVER VALUES(";
                    strSQL = strSQL + nNextID.ToString() + ',';
                    strSQL = strSQL + receiver.nUserID.ToString() + ',';
                    strSQL = strSQL + receiver.nPlatID.ToString() + ");";
                }

                int nRet = LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_XMLCONTENT", DbType.String, strMsgContent);
                });
                if (nRet > 0)
                    return SendMessageResult.IM_INVOKE_SUCCESS;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }

        /// <summary>
        /// 发送弹出消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="appInfo">服务相关信息</param>
        /// <param name="msgSet">消息设置相关</param>
        /// <param name="strCustomInfo">业务关联键</param>
        /// <param name="strContent">消息</param>
        /// <returns></returns>
        public SendMessageResult SendPopupMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent)
        {
            // strCustomInfo is not written into this packet; the sender name comes from
            // sender.strUserName and the app fields come from appInfo.
            string strMsgContent = this.MakeMsgPopupPacket(sender, recvList, appInfo, msgSet, strCustomInfo, strContent);
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            return this.DBMsgInsert(sender, recvList, strMsgContent, strCustomInfo, appInfo.strAppCode, msgSet.bOnlyToOnline, msgSet.nReserveDays);
        }

        /// <summary>
        /// Resolves codes the same way as the matching SendCommonMessage overload and returns the
        /// same two early results; callers passing bIsUserCode should expect recvList to be
        /// rebuilt.
        /// </summary>
        public SendMessageResult SendPopupMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent, bool bIsUserCode)
        {
            if (bIsUserCode)
            {
                this.UserCodeToUserId(ref sender, recvList);
                if (sender.nUserID.Equals(-1))
                {
                    return SendMessageResult.IM_USER_NOT_EXIST;
                }

                if (recvList.Arr.Count == 0)
                {
                    return SendMessageResult.IM_RECVLIST_IS_NULL;
                }
            }

            return this.SendPopupMessage(sender, recvList, appInfo, msgSet, strCustomInfo, strContent);
        }

        /// <summary>
        /// 发送GTP应用消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strMsgContent">消息对象</param>
        /// <param name="strFromApp">应用</param>
        /// <param name="nReserveDays">时效性</param>
        /// <param name="bOnlyToOnline">是否仅在线</param>
        /// <param name="bReadReply">必须回复</param>
        /// <param name="bOpenAsURL">将内容作为URL 否则作为tooltip</param>
        /// <returns></returns>
        public SendMessageResult SendAppMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, bool bOpenAsURL)
        {
            // MakeMsgPacket writes no MST attribute and puts strFromApp in UNAME, unlike the popup
            // and common builders.
            string strMsgPacket = this.MakeMsgPacket(sender, recvList, strMsgContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, bOpenAsURL);
            if (strMsgPacket.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {
                //db operations
                long nNextID = SequenceGenerator.Default.GetNextSequence("VALRELIO.IM.AppMessageID");
                Console.WriteLine(nNextID.ToString());

                String strSQL = @"INSERT INTO T_IM_APP_MSG(F_RECID,F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) VALUES(";
                strSQL = strSQL + nNextID.ToString()+ ',';
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nReserveDays).ToString() + "',";
                strSQL = strSQL + System.Convert.ToInt32(bOnlyToOnline).ToString() + ",";
                strSQL = strSQL + '\'' + "  '," + ":F_XMLCONTENT);";

                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"INSERT INTO T_IM_APP_MSG_RECEIVER VALUES(";
                    strSQL = strSQL + nNextID.ToString() + ',';
                    strSQL = strSQL + receiver.nUserID.ToString() + ',';
                    strSQL = strSQL + receiver.nPlatID.ToString() + ");";
                }

                int nRet = LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_XMLCONTENT", DbType.String, strMsgPacket);
                });
                if (nRet > 0)
                    return SendMessageResult.IM_INVOKE_SUCCESS;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }

        /// <summary>
        /// 发送组消息
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="recvList">接受方</param>
        /// <param name="strMsgContent">消息体</param>
        /// <param name="strFromApp">来自应用</param>
        /// <param name="nReserveDays"></param>
        /// <param name="bOnlyToOnline"></param>
        /// <param name="bReadReply"></param>
        /// <param name="strAdoConnString"></param>
        /// <returns></returns>
        public SendMessageResult SendMessageByUserID(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAdoConnString)
        {
            // Fixes bOpenAsURL to false, so packets sent this way carry no ISURL attribute.
            return this.SendMessageByUserID_Runtime(sender, recvList, strMsgContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, strAdoConnString, false);
        }

        public SendMessageResult SendPopUpAndCommonMessageByUserID(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAdoConnString, string strAppCode, string strAppTitle, string strFromUserName)
        {
            // Also passes bOpenAsURL false, this time to the popup builder; strMsgContent becomes
            // the inner MSG text.
            return this.SendPopUpAndMessageByUserID_Runtime(sender, recvList, strMsgContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, strAdoConnString, false, strAppCode, strAppTitle, strFromUserName);
        }

        /// <summary>
        /// 发送组消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strMsgContent"></param>
        /// <param name="strFromApp"></param>
        /// <param name="nReserveDays"></param>
        /// <param name="bOnlyToOnline"></param>
        /// <param name="bReadReply"></param>
        /// <param name="strAdoConnString"></param>
        /// <param name="bOpenAsURL"></param>
        /// <param name="strAppCode"></param>
        /// <param name="strAppTitle"></param>
        /// <param name="strFromUserName"></param>
        /// <returns></returns>
        public SendMessageResult SendPopUpAndMessageByUserID_Runtime(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAdoConnString, bool bOpenAsURL, string strAppCode, string strAppTitle, string strFromUserName)
        {
            // Builds the same popup packet as the first SendPopupMessage signature, except that
            // ISURL depends on bOpenAsURL here.
            string strMsgPacket = this.MakeMsgPopupPacket(sender, recvList, strMsgContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, strAppCode, strAppTitle, strFromUserName, bOpenAsURL);

            if (strMsgPacket.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {
                //db operations
                using SqlConnection sqlConn = new SqlConnection(strAdoConnString);
                // The caller's connection string selects the SQL Server database, bypassing
                // LiteDB; the using declaration disposes the connection when the method returns.
                sqlConn.Open();
                String strSQL;
                // NOCOUNT ON stops the INSERTs from producing row-count messages, so the first
                // result the reader sees is the select @MSGID row.
                strSQL = @"SET NOCOUNT ON;";
                // The inserts run inside one explicit transaction that COMMIT TRAN closes at the
                // end of the batch.
                strSQL += @"BEGIN TRAN;";
                // The column list leaves out F_RECID and the ID is read from @@IDENTITY right
                // after, so the table itself must generate the key.
                strSQL += @"insert into T_IM_APP_MSG(F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) values(";
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nReserveDays).ToString() + "',";
                strSQL = strSQL + System.Convert.ToInt32(bOnlyToOnline).ToString() + ",";
                // Uses SQL Server parameter syntax, @F_XMLCONTENT, where the LiteDB paths use
                // :F_XMLCONTENT.
                strSQL = strSQL + '\'' + "  '," + "@F_XMLCONTENT);";
                strSQL += @"DECLARE @MSGID int;";
                // Read immediately after the master insert so it holds the identity just created;
                // putting another insert between them would change the value.
                strSQL += @"set @MSGID=@@IDENTITY;";

                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"insert into T_IM_APP_MSG_RECEIVER values(";
                    // Each receiver row points at @MSGID, so all receivers link to the message
                    // inserted above.
                    strSQL = strSQL + "@MSGID," + receiver.nUserID + ',';
                    strSQL = strSQL + receiver.nPlatID + ");";
                }

                // Returns the new ID as the batch's only result set, and the reader below uses it
                // to decide success.
                strSQL += @"select @MSGID;";
                strSQL += @"COMMIT TRAN;";
                strSQL += @"SET NOCOUNT OFF;";

                SqlCommand sqlComm = new SqlCommand(strSQL, sqlConn);
                // The packet is bound as a string parameter, never spliced into the SQL text.
                sqlComm.Parameters.AddWithValue("@F_XMLCONTENT", strMsgPacket);
                using SqlDataReader msgIDs = sqlComm.ExecuteReader();
                // A row means the batch reached its select; no row falls through to IM_DB_ERR.
                if (msgIDs.Read())
                {
                    // @MSGID is declared int in the batch, so the value read back is cast to int.
                    int nNextID = (int)msgIDs[0];
                    return SendMessageResult.IM_INVOKE_SUCCESS;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }

        /// <summary>
        /// 发送组消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strMsgContent"></param>
        /// <param name="strFromApp"></param>
        /// <param name="nReserveDays"></param>
        /// <param name="bOnlyToOnline"></param>
        /// <param name="bReadReply"></param>
        /// <param name="strAdoConnString"></param>
        /// <param name="bOpenAsURL"></param>
        /// <returns></returns>
        public SendMessageResult SendMessageByUserID_Runtime(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAdoConnString, bool bOpenAsURL)
        {
            // Uses the plain app packet from MakeMsgPacket instead of the popup packet; the SQL
            // batch below matches SendPopUpAndMessageByUserID_Runtime.
            string strMsgPacket = this.MakeMsgPacket(sender, recvList, strMsgContent, strFromApp, nReserveDays, bOnlyToOnline, bReadReply, bOpenAsURL);
            if (strMsgPacket.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;
            try
            {
                //db operations
                using SqlConnection sqlConn = new SqlConnection(strAdoConnString);
                sqlConn.Open();
                String strSQL;
                strSQL = @"SET NOCOUNT ON;";
                strSQL += @"BEGIN TRAN;";
                strSQL += @"insert into T_IM_APP_MSG(F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent) values(";
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ',' + '\'' + System.DateTime.Now.ToString() + "',";
                strSQL = strSQL + '\'' + System.DateTime.Now.AddDays(nReserveDays).ToString() + "',";
                strSQL = strSQL + System.Convert.ToInt32(bOnlyToOnline).ToString() + ",";
                strSQL = strSQL + '\'' + "  '," + "@F_XMLCONTENT);";
                strSQL += @"DECLARE @MSGID int;";
                strSQL += @"set @MSGID=@@IDENTITY;";

                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"insert into T_IM_APP_MSG_RECEIVER values(";
                    strSQL = strSQL + "@MSGID," + receiver.nUserID + ',';
                    strSQL = strSQL + receiver.nPlatID + ");";
                }

                strSQL += @"select @MSGID;";
                strSQL += @"COMMIT TRAN;";
                strSQL += @"SET NOCOUNT OFF;";

                SqlCommand sqlComm = new SqlCommand(strSQL, sqlConn);
                sqlComm.Parameters.AddWithValue("@F_XMLCONTENT", strMsgPacket);
                using SqlDataReader msgIDs = sqlComm.ExecuteReader();
                if (msgIDs.Read())
                {
                    int nNextID = (int)msgIDs[0];
                    return SendMessageResult.IM_INVOKE_SUCCESS;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
            return SendMessageResult.IM_DB_ERR;
        }
        /// <summary>
        /// 生成XMLPacket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strMsgContent"></param>
        /// <param name="strFromApp"></param>
        /// <param name="nReserveDays"></param>
        /// <param name="bOnlyToOnline"></param>
        /// <param name="bReadReply"></param>
        /// <param name="bOpenAsURL"></param>
        /// <returns></returns>
        private string MakeMsgPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, bool bOpenAsURL = false)
        {
            // Stays empty until the packet is fully written; an exception leaves it empty, which
            // callers read as failure.
            string strMsg = "";
            try
            {
                // Encoding.Unicode is UTF-16 and matches the Encoding.Unicode decode at the end;
                // decoding with a different encoding would garble the returned string.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                // The XML declaration is kept, so the returned text begins with it before the MSG
                // root.
                settings.OmitXmlDeclaration = false;
                // 4096 is only the starting capacity; the MemoryStream grows for larger packets.
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // TYPE is 1 in every builder of this class; this builder writes no MST attribute.
                writer.WriteAttributeString("TYPE", "1");

                // FSID takes the platform ID and FUID takes the user ID.
                writer.WriteAttributeString("FSID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());

                writer.WriteAttributeString("RESERVE", nReserveDays.ToString());
                writer.WriteAttributeString("ONLINE", System.Convert.ToInt32(bOnlyToOnline).ToString());
                // Flags are written as 1 or 0, so bReadReply false gives REPLY="0".
                writer.WriteAttributeString("REPLY", System.Convert.ToInt32(bReadReply).ToString());
                // ISURL is written only when the flag is set, and then its value is always 1; a
                // packet without the flag has no ISURL attribute at all.
                if (bOpenAsURL)
                {
                    writer.WriteAttributeString("ISURL", System.Convert.ToInt32(bOpenAsURL).ToString());
                }

                // UNAME holds the application name here, where the other builders put a user name.
                writer.WriteAttributeString("UNAME", strFromApp);

                // WriteRaw copies the receiver XML unescaped as child markup of MSG, so it has to
                // be well-formed for the packet to parse.
                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteRaw(this.DefaultMsgFont);
                // The content becomes a nested MSG element; WriteElementString escapes it, so text
                // such as a < b or a URL containing & is stored as escaped character data.
                writer.WriteElementString("MSG", strMsgContent);

                // Closes the root MSG element opened at the start.
                writer.WriteEndElement();
                // Flush pushes buffered output into the stream; without it ToArray could miss the
                // end of the packet. The writer is flushed but not closed.
                writer.Flush();
                // The stream bytes are decoded back as UTF-16 into the string that callers store.
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// 生成弹出消息XMLPacket
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="recvList">接受者</param>
        /// <param name="strMsgContent"></param>
        /// <param name="strFromApp"></param>
        /// <param name="nReserveDays"></param>
        /// <param name="bOnlyToOnline"></param>
        /// <param name="bReadReply"></param>
        /// <param name="bOpenAsURL"></param>
        /// <returns></returns>
        private string MakeMsgPopupPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAppCode,string strAppTitle, string strFromUserName, bool bOpenAsURL = false)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // Popup packets lead with the app code, title and name, followed by MST and TYPE.
                writer.WriteAttributeString("APPCODE", strAppCode);
                writer.WriteAttributeString("APPTITLE", strAppTitle);
                writer.WriteAttributeString("APPNAME", strFromApp);

                // MST 1 marks popup packets; common packets use 0 and count-change packets use 6.
                writer.WriteAttributeString("MST", "1");
                writer.WriteAttributeString("TYPE", "1");

                writer.WriteAttributeString("FSID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());

                writer.WriteAttributeString("RESERVE", nReserveDays.ToString());
                writer.WriteAttributeString("ONLINE", System.Convert.ToInt32(bOnlyToOnline).ToString());
                writer.WriteAttributeString("REPLY", System.Convert.ToInt32(bReadReply).ToString());
                if (bOpenAsURL)
                {
                    writer.WriteAttributeString("ISURL", System.Convert.ToInt32(bOpenAsURL).ToString());
                }

                // UNAME is strFromUserName, the sender display name passed in, not the app name.
                writer.WriteAttributeString("UNAME", strFromUserName);

                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteRaw(this.DefaultMsgFont);
                writer.WriteElementString("MSG", strMsgContent);

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// 生成弹出消息XMLPacket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="appInfo"></param>
        /// <param name="msgSet"></param>
        /// <param name="strCustomInfo">特定业务消息自定义</param>
        /// <param name="strContent"></param>
        /// <returns></returns>
        private string MakeMsgPopupPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // App fields come from appInfo and flags from msgSet; otherwise the attribute
                // order matches the positional popup builder.
                writer.WriteAttributeString("APPCODE", appInfo.strAppCode);
                writer.WriteAttributeString("APPTITLE", appInfo.strAppTitle);
                writer.WriteAttributeString("APPNAME", appInfo.strFromApp);

                writer.WriteAttributeString("MST", "1");
                writer.WriteAttributeString("TYPE", "1");

                writer.WriteAttributeString("FSID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());

                writer.WriteAttributeString("RESERVE", msgSet.nReserveDays.ToString());
                writer.WriteAttributeString("ONLINE", System.Convert.ToInt32(msgSet.bOnlyToOnline).ToString());
                writer.WriteAttributeString("REPLY", System.Convert.ToInt32(msgSet.bReadReply).ToString());
                if (msgSet.bOpenAsURL)
                {
                    writer.WriteAttributeString("ISURL", System.Convert.ToInt32(msgSet.bOpenAsURL).ToString());
                }

                // The sender's own strUserName fills UNAME.
                writer.WriteAttributeString("UNAME", sender.strUserName);

                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteRaw(this.DefaultMsgFont);
                // strContent is the displayed text; strCustomInfo is not written anywhere in the
                // packet.
                writer.WriteElementString("MSG", strContent);

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// 生成XMLPacket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strContent">消息</param>
        /// <param name="strFromApp">来自应用</param>
        /// <param name="nReserveDays">时效性</param>
        /// <param name="bOnlyToOnline">是否仅在线</param>
        /// <param name="bReadReply">必须回复</param>
        /// <param name="strAppCode"></param>
        /// <param name="strFromUserName">姓名</param>
        /// <param name="bOpenAsURL">将内容作为URL 否则作为tooltip</param>
        /// <returns></returns>
        private string MakeCommonMsgPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, string strContent, string strFromApp, int nReserveDays, bool bOnlyToOnline, bool bReadReply, string strAppCode, string strFromUserName, bool bOpenAsURL = false)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // MST 0 separates common messages from popups (1); the remaining attributes follow
                // the same pattern.
                writer.WriteAttributeString("MST", "0");
                writer.WriteAttributeString("TYPE", "1");

                writer.WriteAttributeString("FSID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());

                writer.WriteAttributeString("RESERVE", nReserveDays.ToString());
                writer.WriteAttributeString("ONLINE", System.Convert.ToInt32(bOnlyToOnline).ToString());
                writer.WriteAttributeString("REPLY", System.Convert.ToInt32(bReadReply).ToString());
                if (bOpenAsURL)
                {
                    writer.WriteAttributeString("ISURL", System.Convert.ToInt32(bOpenAsURL).ToString());
                }

                // APPNAME and APPCODE come after the flags here, while the popup builders write
                // them first; attribute order does not change what an XML reader sees.
                writer.WriteAttributeString("APPNAME", strFromApp);
                writer.WriteAttributeString("APPCODE", strAppCode);
                writer.WriteAttributeString("UNAME", strFromUserName);

                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteRaw(this.DefaultMsgFont);
                writer.WriteElementString("MSG", strContent);

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// 生成XMLPacket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="appInfo"></param>
        /// <param name="msgSet"></param>
        /// <param name="strCustomInfo">特定业务消息自定义</param>
        /// <param name="strContent"></param>
        /// <returns></returns>
        private string MakeCommonMsgPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_AppInfo appInfo, IM_MsgSetInfo msgSet, string strCustomInfo, string strContent)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // Same layout as the positional common builder, with values taken from msgSet,
                // appInfo and sender.strUserName.
                writer.WriteAttributeString("MST", "0");
                writer.WriteAttributeString("TYPE", "1");

                writer.WriteAttributeString("FSID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());

                writer.WriteAttributeString("RESERVE", msgSet.nReserveDays.ToString());
                writer.WriteAttributeString("ONLINE", System.Convert.ToInt32(msgSet.bOnlyToOnline).ToString());
                writer.WriteAttributeString("REPLY", System.Convert.ToInt32(msgSet.bReadReply).ToString());
                if (msgSet.bOpenAsURL)
                {
                    writer.WriteAttributeString("ISURL", System.Convert.ToInt32(msgSet.bOpenAsURL).ToString());
                }

                writer.WriteAttributeString("APPNAME", appInfo.strFromApp);
                writer.WriteAttributeString("APPCODE", appInfo.strAppCode);
                writer.WriteAttributeString("UNAME", sender.strUserName);

                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteRaw(this.DefaultMsgFont);
                writer.WriteElementString("MSG", strContent);

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// Builds the smallest packet: MST 6, TYPE 1, APPCODE and the raw receiver list, with no
        /// sender, font or inner MSG text.
        /// </summary>
        private string MakeCountChangeMsgPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, string strAppCode)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                writer.WriteAttributeString("MST", "6");
                writer.WriteAttributeString("TYPE", "1");

                writer.WriteAttributeString("APPCODE", strAppCode);

                writer.WriteRaw(recvList.ToXmlString());

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="strMsgPacket"></param>
        /// <param name="strCustomInfo">特定业务信息</param>
        /// <param name="strAppCode"></param>
        /// <param name="bOnlyToOnline">是否仅发送在线</param>
        /// <param name="nReserveDays">保留天数</param>
        /// <returns></returns>
        public SendMessageResult DBMsgInsert(IM_UserUUID sender, IM_MsgRecerverList recvList, string strMsgPacket, string strCustomInfo, string strAppCode, bool bOnlyToOnline, int nReserveDays = 1)
        {
            // Shared storage step for the appInfo-based sends, the second count-change overload
            // and group messages; it also fills F_CUSTOM_INFO and F_APPCODE, which DBMsgCancel
            // filters on.
            try
            {
                // The sequence ID again links the master row to each receiver row.
                long nNextID = SequenceGenerator.Default.GetNextSequence("VALRELIO.IM.AppMessageID");
                Console.WriteLine(nNextID.ToString());

                String strSQL = @"INSERT INTO T_IM_APP_MSG(F_RECID,F_SENDUSR,F_SENDPLATFORM,F_SENDTIME,F_EXPIRETIME,F_ONLINE,F_CONTENT,F_XMLContent,F_CUSTOM_INFO,F_APPCODE) VALUES(";
                strSQL = strSQL + nNextID.ToString() + ',';
                // Times use the {ts '...'} escape with a fixed yyyy-MM-dd HH:mm:ss pattern, so
                // unlike the other LiteDB senders they do not depend on culture; nReserveDays 3
                // gives an expiry three days after the send time.
                strSQL = strSQL + sender.nUserID.ToString() + ',' + sender.nPlatID.ToString() + ','
                                + "{ts'"+System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'} ," + "{ts'" +System.DateTime.Now.AddDays(nReserveDays).ToString("yyyy-MM-dd HH:mm:ss") + "'} ,"
                                + System.Convert.ToInt32(bOnlyToOnline).ToString() + "," + '\'' + "  '," + ":F_XMLCONTENT,"
                                + ":F_CUSTOM_INFO," + ":F_APPCODE";
                                strSQL = strSQL + " );";
                // Receiver inserts are appended after the master insert's closing );, so the batch
                // writes the master row first.
                foreach (IM_UserUUID receiver in recvList.Arr)
                {
                    strSQL += @"INSERT INTO T_IM_APP_MSG_RECEIVER VALUES(";
                    strSQL = strSQL + nNextID.ToString() + ',';
                    strSQL = strSQL + receiver.nUserID.ToString() + ',';
                    strSQL = strSQL + receiver.nPlatID.ToString() + ");";
                }

                // Nulls become empty strings so that all three placeholders are bound to a string
                // value.
                string packetValue = strMsgPacket ?? string.Empty;
                string customValue = strCustomInfo ?? string.Empty;
                string appCodeValue = strAppCode ?? string.Empty;
                // Success is reported whenever the batch runs without throwing; the count it
                // returns plays no part in the result.
                LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_XMLCONTENT", DbType.String, packetValue);
                    p.AddWithValue("F_CUSTOM_INFO", DbType.String, customValue);
                    p.AddWithValue("F_APPCODE", DbType.String, appCodeValue);
                });
                return SendMessageResult.IM_INVOKE_SUCCESS;

            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
        }

        /// <summary>
        /// 软删除
        /// </summary>
        /// <param name="strCustomInfo"></param>
        /// <param name="strAppCode"></param>
        /// <param name="bPartialMatch"></param>
        /// <returns></returns>
        public SendMessageResult DBMsgCancel(string strCustomInfo, string strAppCode,bool bPartialMatch)
        {
            try
            {
                // bPartialMatch switches the filter between LIKE and equality; {0} is replaced by
                // a placeholder name, never by the value itself.
                string partStr = bPartialMatch ? @" F_CUSTOM_INFO like {0}" : @" F_CUSTOM_INFO={0}";
                // Receiver rows are deleted first because their subquery finds message IDs through
                // T_IM_APP_MSG; deleting the master rows first would leave the receiver rows
                // unmatched and in place.
                String strSQL = @"DELETE FROM T_IM_APP_MSG_RECEIVER WHERE F_RECID IN(SELECT  F_RECID FROM T_IM_APP_MSG WHERE " + string.Format(partStr, ":F_CUSTOM_INFO1") + " AND F_APPCODE=:F_APPCODE1);";
                // The second statement then deletes the master rows with the same filter; both
                // statements run in one ExecuteNonQuery batch.
                strSQL = strSQL + @" DELETE FROM T_IM_APP_MSG WHERE " + string.Format(partStr, ":F_CUSTOM_INFO2") + " AND F_APPCODE=:F_APPCODE2";
                // A partial match wraps the text in %, so "ORD-7" becomes "%ORD-7%" and matches
                // any custom info containing it; a null strCustomInfo there becomes "%%". An exact
                // match turns null into an empty string.
                string customValue = bPartialMatch ? "%" + strCustomInfo + "%" : (strCustomInfo ?? string.Empty);
                string appCodeValue = strAppCode ?? string.Empty;
                // Each placeholder name appears once in the batch, so the same two values are
                // bound under two names each.
                LiteDB.ExecuteNonQuery(strSQL, p =>
                {
                    p.AddWithValue("F_CUSTOM_INFO1", DbType.String, customValue);
                    p.AddWithValue("F_APPCODE1", DbType.String, appCodeValue);
                    p.AddWithValue("F_CUSTOM_INFO2", DbType.String, customValue);
                    p.AddWithValue("F_APPCODE2", DbType.String, appCodeValue);
                });
                // As in DBMsgInsert, success only means no exception was thrown; deleting zero
                // rows still returns IM_INVOKE_SUCCESS.
                return SendMessageResult.IM_INVOKE_SUCCESS;

            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return SendMessageResult.IM_DB_ERR;
            }
        }

        #region userCodeToId

        /// <summary>
        /// Resolves user codes to T_ORG_USER IDs for the bIsUserCode overloads; results come back
        /// through the ref sender and by changing recvList, not through a return value.
        /// </summary>
        public void UserCodeToUserId(ref IM_UserUUID sender, IM_MsgRecerverList recvList)
        {
            string senderCode = sender.strUserCode;
            // Looks up the sender by F_CODE with the code bound as a parameter.
            string sql = @"SELECT F_USER_ID,F_CODE FROM T_ORG_USER WHERE F_CODE=:F_CODE  ";

            // GetInfoByReader fills the UserInfo from the row; a null result means no user has
            // that code.
            var senderInfo = LiteDB.ExecuteAndGetInstance<UserInfo>(sql, GetInfoByReader, p =>
            {
                p.AddWithValue("F_CODE", DbType.String, senderCode);
            });

            if (senderInfo == null)
            {
                // Callers test for the -1 marker; returning here leaves recvList as it was.
                sender.nUserID = -1;
                return;
            }
            else
            {
                sender.nUserID = senderInfo.UserId;
            }

            List<string> codeList = new List<string>();
            // Only one platform ID is kept: the loop overwrites it, so the last receiver's nPlatID
            // is applied to every resolved receiver below, and it stays 0 when the list is empty.
            long lPlatId = 0;
            foreach (IM_UserUUID userInfo in recvList.Arr)
            {
                lPlatId = userInfo.nPlatID;
                // Null codes are bound as empty strings.
                codeList.Add(userInfo.strUserCode ?? string.Empty);
            }
            // An empty code is added so the IN list below is never empty, since an empty IN list
            // would not be valid SQL.
            if (codeList.Count == 0)
                codeList.Add(string.Empty);
            string userCodes = string.Empty;
            for (int i = 0; i < codeList.Count; i++)
            {
                // Builds one placeholder per code, so three codes give :F_CODE0,:F_CODE1,:F_CODE2.
                userCodes += (i > 0 ? "," : "") + ":F_CODE" + i;
            }
            sql = @"SELECT F_USER_ID,F_CODE FROM T_ORG_USER WHERE F_CODE IN ({0})  ";

            // Only placeholder names are formatted into the SQL; the codes are bound in the loop
            // below using matching indexes.
            sql = string.Format(sql, userCodes);

            var users = LiteDB.ExecuteAndGetInstanceList<UserInfo>(sql, GetInfoByReader, p =>
            {
                for (int i = 0; i < codeList.Count; i++)
                {
                    p.AddWithValue("F_CODE" + i, DbType.String, codeList[i]);
                }
            });

            if (recvList.Arr != null)
            {
                if (users != null && users.Count > 0)
                {
                    // Arr is rebuilt from the query result: codes with no matching user are
                    // dropped, and the order follows the returned rows rather than the original
                    // list.
                    recvList.Arr.Clear();
                    foreach (var user in users)
                    {
                        // Each resolved user gets lPlatId, the platform ID of the last original
                        // receiver.
                        recvList.AddReceiver(lPlatId, user.UserId);
                    }
                }
                else
                {
                    // With no matches Arr ends up empty, which callers turn into
                    // IM_RECVLIST_IS_NULL.
                    recvList.Arr.Clear();
                }
            }
        }

        /// <summary>
        /// Row mapper for both lookups; F_USER_ID is parsed from its text form, and long.Parse
        /// throws FormatException if that text is not numeric.
        /// </summary>
        private void GetInfoByReader(IDataReader dr, UserInfo info)
        {
            if (dr != null)
            {
                info.UserId = long.Parse(dr["F_USER_ID"].ToString());
                info.UserCode = dr["F_CODE"].ToString();
            }
        }

        /// <summary>
        /// Holds one T_ORG_USER row from the lookups: the user ID and the code it matched.
        /// </summary>
        public class UserInfo
        {
            public long UserId { get; set; }
            public string UserCode { get; set; }
        }

        #endregion userCodeToId

        #region 群组消息发送

        /// <summary>
        /// 发送组消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="groupInfo"></param>
        /// <param name="msgContent"></param>
        /// <param name="mst">消息类型</param>
        /// <returns></returns>
        public SendMessageResult AsyncSendGroupMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_GroupInfo groupInfo, IM_GroupMsgContent msgContent,int mst)
        {
            // Invoke runs SendGroupMessage synchronously on the calling thread and returns its
            // result directly.
            SendGroupMsgHandler handler = new SendGroupMsgHandler(this.SendGroupMessage);
            return handler.Invoke(sender, recvList, groupInfo, msgContent, mst);
        }

        /// <summary>
        /// Has the exact signature of SendGroupMessage, so AsyncSendGroupMessage can wrap that
        /// method in it.
        /// </summary>
        public delegate SendMessageResult SendGroupMsgHandler(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_GroupInfo groupInfo, IM_GroupMsgContent msgContent, int mst);

        /// <summary>
        /// 组消息发送
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvList"></param>
        /// <param name="groupInfo"></param>
        /// <param name="msgContent"></param>
        /// <param name="mst">消息类型</param>
        /// <returns></returns>
        public SendMessageResult SendGroupMessage(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_GroupInfo groupInfo, IM_GroupMsgContent msgContent,int mst)
        { 
            // mst goes straight into the packet's MST attribute, so the caller chooses the message
            // type.
            string strMsgContent = this.MakeGroupMsgPacket(sender, recvList, groupInfo, msgContent, mst);
            if (strMsgContent.Length <= 0)
                return SendMessageResult.IM_INVOKE_FAIL;

            // Group messages are stored with empty custom info and app code, bOnlyToOnline false
            // and the default one-day expiry.
            return this.DBMsgInsert(sender, recvList, strMsgContent, "", "", false);
        }

        /// <summary>
        /// 生成SendGroupMessage的消息体
        /// </summary>
        /// <param name="msgContent">消息内容</param>
        /// <param name="recvList">接受方</param>
        /// <param name="groupInfo">发送的组别信息</param>
        /// <param name="sender">发送方信息</param>
        /// <param name="mst">消息类型</param>
        /// <returns></returns>
        private string MakeGroupMsgPacket(IM_UserUUID sender, IM_MsgRecerverList recvList, IM_GroupInfo groupInfo, IM_GroupMsgContent msgContent,int mst)
        {
            string strMsg = "";
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.Unicode;
                settings.OmitXmlDeclaration = false;
                MemoryStream stream = new MemoryStream(4096);
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartElement("MSG");

                // Group packets carry TYPE 1 with a caller-chosen MST, and write the platform ID
                // as FPID where the other builders write FSID.
                writer.WriteAttributeString("TYPE", "1");
                writer.WriteAttributeString("MST", mst.ToString()); //MST由调用方传入
                writer.WriteAttributeString("FPID", sender.nPlatID.ToString());
                writer.WriteAttributeString("FUID", sender.nUserID.ToString());
                writer.WriteAttributeString("UNAME", sender.strUserName);

                // Group ID and name identify the target group inside the packet.
                writer.WriteAttributeString("GID", groupInfo.nGroupId.ToString());
                writer.WriteAttributeString("GNAME", groupInfo.sGroupName);

                writer.WriteAttributeString("URL", msgContent.sUrl);
                writer.WriteAttributeString("URLTEXT", msgContent.sUrlContent);
                // These flags use bool.ToString, so they read True or False instead of the 1 or 0
                // the other builders write.
                writer.WriteAttributeString("ISLINK", msgContent.bIsLink.ToString());
                writer.WriteAttributeString("ISPOP", msgContent.bIsPop.ToString());
                writer.WriteAttributeString("ISTOGROUP", msgContent.bIsToGroup.ToString());

                // Receivers are written as raw XML as in the other builders; group packets get no
                // font fragment.
                writer.WriteRaw(recvList.ToXmlString());

                // sContent is escaped and written as the inner MSG text.
                writer.WriteElementString("MSG", msgContent.sContent);

                writer.WriteEndElement();
                writer.Flush();
                strMsg = new string(Encoding.Unicode.GetChars(stream.ToArray()));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                strMsg = "";
            }
            return strMsg;
        }

        #endregion 群组消息发送
    }
}
