/*
 * Each test points the static LiteDB connection string at a new SQLite file, builds the tables
 * from schema.sql and adds three org users, then calls one AppMessageProxy method and reads the
 * stored rows back with plain SQLite queries. Message reads one message row and parses its XML
 * packet. AssertReceivers checks that the packet's TO list and the T_IM_APP_MSG_RECEIVER rows both
 * match the expected platform:users groups. The tests expect record ids 1, 2, 3 in send order, so
 * each one counts on its database being empty at the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using VALRELIO.IM.Message;
using VALRELIO.Services.GSqlWraper;
using Xunit;

namespace VALRELIO.IM.Message.Tests
{
    // 每个测试一个新的SQLite库，经 AppMessageProxy 发送后读回所存的行与XML包
    public class AppMessageProxyTests
    {
        private readonly AppMessageProxy m_Proxy = new AppMessageProxy();
        private readonly IM_UserUUID m_Sender = new IM_UserUUID { nPlatID = 1, nUserID = 1001, strUserName = "张三", strUserCode = "zhangsan" };
        private readonly IM_AppInfo m_AppInfo = new IM_AppInfo { strFromApp = "OA", strAppCode = "OA.FLOW", strAppTitle = "流程审批" };
        private readonly IM_MsgSetInfo m_MsgSet = new IM_MsgSetInfo { nReserveDays = 3, bOnlyToOnline = true, bReadReply = true };

        public AppMessageProxyTests()
        {
            // xUnit makes a new instance of the class for each test, and each instance gets its
            // own GUID-named file, so no test sees another test's rows.
            LiteDB.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            LiteDB.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), null);
            // Only users 1001, 1002 and 1003, with codes zhangsan, lisi and wangwu, can be
            // resolved from a user code, so "nobody" in the later tests has no match.
            LiteDB.ExecuteNonQuery("INSERT INTO T_ORG_USER VALUES(1001,'zhangsan');INSERT INTO T_ORG_USER VALUES(1002,'lisi');INSERT INTO T_ORG_USER VALUES(1003,'wangwu');", null);
        }

        /// <summary>
        /// Platform 1 gets users 1002 and 1003, and platform 2 gets user 1004. User 1004 is not
        /// among the seeded users, yet the tests still expect it in the packet and in the receiver
        /// rows.
        /// </summary>
        private static IM_MsgRecerverList Receivers()
        {
            IM_MsgRecerverList recvList = new IM_MsgRecerverList();
            recvList.AddReceiver(1, 1002);
            recvList.AddReceiver(1, 1003);
            recvList.AddReceiver(2, 1004);
            return recvList;
        }

        /// <summary>
        /// Runs the query on its own connection and copies every column of every row.
        /// Microsoft.Data.Sqlite returns integer columns as long, which is why the assertions
        /// compare with 1L and 1001L.
        /// </summary>
        private static List<object[]> Rows(string strSQL)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection conn = new SqliteConnection(LiteDB.ConnectionString))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = strSQL;
                using (SqliteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        object[] values = new object[dr.FieldCount];
                        dr.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            return rows;
        }

        // 读回消息 nMsgID：F_ONLINE、F_CUSTOM_INFO、F_APPCODE 与解析后的XML包
        private static (object[] row, XElement packet) Message(long nMsgID)
        {
            // The column order is fixed: index 0 is F_ONLINE, 1 is F_CUSTOM_INFO, 2 is F_APPCODE,
            // 3 is F_XMLCONTENT and 4 is F_SENDUSR. The tests use row.Take(3) and row[4] against
            // this order, and Single() fails the test unless the id has exactly one row.
            object[] row = Rows("SELECT F_ONLINE,F_CUSTOM_INFO,F_APPCODE,F_XMLCONTENT,F_SENDUSR FROM T_IM_APP_MSG WHERE F_RECID=" + nMsgID).Single();
            // A leading byte order mark character is trimmed so that the parser starts at the XML
            // itself.
            return (row, XDocument.Parse(((string)row[3]).TrimStart('\uFEFF')).Root);
        }

        // 接收者按平台归入TO，并各存一行 T_IM_APP_MSG_RECEIVER
        private static void AssertReceivers(long nMsgID, XElement packet, params string[] expected)
        {
            // Each USR element carries the platform in SID and a comma-separated user list as its
            // text, so "1:1002,1003" must match one element as a whole. Both sides are sorted so
            // that order does not count.
            Assert.Equal(expected.OrderBy(s => s), packet.Element("TO").Elements("USR").Select(u => u.Attribute("SID").Value + ":" + u.Value).OrderBy(s => s));
            List<string> stored = Rows("SELECT F_RECVPLATFORM,F_RECVUSR FROM T_IM_APP_MSG_RECEIVER WHERE F_RECID=" + nMsgID).Select(r => r[0] + ":" + r[1]).ToList();
            // Splits each group into one entry per user, because the table has one row per
            // receiver. For example, "1:1002,1003" becomes "1:1002" and "1:1003", so Receivers()
            // yields three rows.
            Assert.Equal(expected.SelectMany(e => e.Split(':')[1].Split(',').Select(u => e.Split(':')[0] + ":" + u)).OrderBy(s => s), stored.OrderBy(s => s));
        }

        [Fact]
        public void CountChangeMessage_ByAppCodeAndWithAppInfo()
        {
            // The first send names the app by code only. The second takes the full m_AppInfo and
            // the custom key "FLOW-1".
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCountChangeMessage(m_Sender, Receivers(), "OA.FLOW"));
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCountChangeMessage(m_Sender, Receivers(), m_AppInfo, "FLOW-1"));

            var (row1, packet1) = Message(1);
            // Count-change packets carry MST 6; the later tests expect 0 for common messages and 1
            // for popups.
            Assert.Equal("6", packet1.Attribute("MST").Value);
            Assert.Equal("OA.FLOW", packet1.Attribute("APPCODE").Value);
            AssertReceivers(1, packet1, "1:1002,1003", "2:1004");

            var (row2, packet2) = Message(2);
            Assert.Equal("6", packet2.Attribute("MST").Value);
            // The custom key and the app code from m_AppInfo are stored in their own columns, next
            // to F_ONLINE 0.
            Assert.Equal(new object[] { 0L, "FLOW-1", "OA.FLOW" }, row2.Take(3));
            AssertReceivers(2, packet2, "1:1002,1003", "2:1004");
        }

        [Fact]
        public void CommonMessage_ByUserIdWithAppInfoAndByUserCode()
        {
            // The first bool after the 3 ends up as F_ONLINE: row 1 holds 1 here, and the popup
            // test, which passes false in that place, holds 0.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCommonMessage(m_Sender, Receivers(), "请审批", "OA", 3, true, false, "OA.FLOW", "张三"));
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCommonMessage(m_Sender, Receivers(), m_AppInfo, m_MsgSet, "FLOW-2", "请审批"));
            IM_MsgRecerverList codeList = new IM_MsgRecerverList();
            codeList.AddReceiver(1, "lisi");
            codeList.AddReceiver(1, "nobody");
            // The sender has only a platform and a code. With the trailing true the codes are
            // looked up: zhangsan becomes 1001, and "nobody" is dropped from the receivers.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCommonMessage(new IM_UserUUID { nPlatID = 1, strUserCode = "zhangsan" }, codeList, m_AppInfo, m_MsgSet, "FLOW-3", "请审批", true));

            var (row1, packet1) = Message(1);
            Assert.Equal(new object[] { 1L, "0", "OA.FLOW", "张三", "请审批" }, new object[] { row1[0], packet1.Attribute("MST").Value, packet1.Attribute("APPCODE").Value, packet1.Attribute("UNAME").Value, packet1.Element("MSG").Value });
            AssertReceivers(1, packet1, "1:1002,1003", "2:1004");

            var (row2, packet2) = Message(2);
            Assert.Equal(new object[] { 1L, "FLOW-2", "OA.FLOW" }, row2.Take(3));
            Assert.Equal("0", packet2.Attribute("MST").Value);
            // nReserveDays = 3 shows up as an expiry three days after the send time. The julianday
            // difference is rounded so that the check holds even if the two stored times differ by
            // seconds.
            Assert.Equal(3.0, Rows("SELECT ROUND(julianday(F_EXPIRETIME)-julianday(F_SENDTIME)) FROM T_IM_APP_MSG WHERE F_RECID=2").Single()[0]);
            AssertReceivers(2, packet2, "1:1002,1003", "2:1004");

            var (row3, packet3) = Message(3);
            Assert.Equal(1001L, row3[4]);
            Assert.Equal("FLOW-3", row3[1]);
            // Only lisi (1002) is left, because "nobody" did not resolve.
            AssertReceivers(3, packet3, "1:1002");
        }

        [Fact]
        public void PopupMessage_ByUserIdWithAppInfoAndByUserCode()
        {
            // In this test the content is a URL, and the false in the online position gives
            // F_ONLINE 0.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendPopupMessage(m_Sender, Receivers(), "http://oa/flow/1", "OA", 3, false, true, "OA.FLOW", "流程审批", "张三"));
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendPopupMessage(m_Sender, Receivers(), m_AppInfo, m_MsgSet, "FLOW-2", "http://oa/flow/2"));
            IM_MsgRecerverList codeList = new IM_MsgRecerverList();
            codeList.AddReceiver(2, "lisi");
            codeList.AddReceiver(2, "wangwu");
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendPopupMessage(new IM_UserUUID { nPlatID = 1, strUserCode = "zhangsan" }, codeList, m_AppInfo, m_MsgSet, "FLOW-3", "http://oa/flow/3", true));

            var (row1, packet1) = Message(1);
            // ISURL "1" marks URL content, and APPTITLE takes the "流程审批" argument.
            Assert.Equal(new object[] { 0L, "1", "OA.FLOW", "流程审批", "1" }, new object[] { row1[0], packet1.Attribute("MST").Value, packet1.Attribute("APPCODE").Value, packet1.Attribute("APPTITLE").Value, packet1.Attribute("ISURL").Value });
            AssertReceivers(1, packet1, "1:1002,1003", "2:1004");

            var (row2, packet2) = Message(2);
            Assert.Equal(new object[] { 1L, "FLOW-2", "OA.FLOW" }, row2.Take(3));
            Assert.Equal("1", packet2.Attribute("MST").Value);
            Assert.Equal(3.0, Rows("SELECT ROUND(julianday(F_EXPIRETIME)-julianday(F_SENDTIME)) FROM T_IM_APP_MSG WHERE F_RECID=2").Single()[0]);
            AssertReceivers(2, packet2, "1:1002,1003", "2:1004");

            var (row3, packet3) = Message(3);
            Assert.Equal(1001L, row3[4]);
            // The codes resolve to 1002 and 1003, and both stay under platform 2, the platform
            // given in the receiver list.
            AssertReceivers(3, packet3, "2:1002,1003");
        }

        [Fact]
        public void AppMessage_StoresPacketFromApp()
        {
            // The app name "OA" is expected as UNAME, and the URL as the MSG text with ISURL "1".
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendAppMessage(m_Sender, Receivers(), "http://oa/flow/1", "OA", 3, true, false, true));

            var (row, packet) = Message(1);
            Assert.Equal(1L, row[0]);
            Assert.Equal(new[] { "OA", "1", "http://oa/flow/1" }, new[] { packet.Attribute("UNAME").Value, packet.Attribute("ISURL").Value, packet.Element("MSG").Value });
            AssertReceivers(1, packet, "1:1002,1003", "2:1004");
        }

        [Fact]
        public void GroupMessage_StoresMstFromCaller()
        {
            IM_GroupInfo groupInfo = new IM_GroupInfo { nGroupId = 7, sGroupName = "项目组" };
            IM_GroupMsgContent content = new IM_GroupMsgContent { sContent = "周会改到三点", bIsToGroup = true };
            // The final argument, 2, is stored as the packet's MST, while GID, GNAME and ISTOGROUP
            // come from the group objects.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.AsyncSendGroupMessage(m_Sender, Receivers(), groupInfo, content, 2));

            var (row, packet) = Message(1);
            Assert.Equal(new[] { "2", "7", "项目组", "True", "周会改到三点" }, new[] { packet.Attribute("MST").Value, packet.Attribute("GID").Value, packet.Attribute("GNAME").Value, packet.Attribute("ISTOGROUP").Value, packet.Element("MSG").Value });
            AssertReceivers(1, packet, "1:1002,1003", "2:1004");
        }

        [Fact]
        public void DBMsgInsert_StoresPreparedPacketAsGiven()
        {
            // The packet is stored as given. Three receiver rows still appear although its TO
            // element is empty, so those rows come from the receiver list and not from the packet.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.DBMsgInsert(m_Sender, Receivers(), "<MSG MST=\"9\"><TO /></MSG>", "KEY-1", "OA.FLOW", true));

            var (row, packet) = Message(1);
            Assert.Equal(new object[] { 1L, "KEY-1", "OA.FLOW", "<MSG MST=\"9\"><TO /></MSG>" }, row.Take(4));
            Assert.Equal(3, Rows("SELECT * FROM T_IM_APP_MSG_RECEIVER WHERE F_RECID=1").Count);
        }

        [Fact]
        public void DBMsgCancel_ExactAgainstPartialMatch()
        {
            // This makes ids 1, 2 and 3. ORDER-1 is a prefix of ORDER-12, and ORDER-13 belongs to
            // another app code.
            m_Proxy.DBMsgInsert(m_Sender, Receivers(), "<MSG/>", "ORDER-1", "OA.FLOW", false);
            m_Proxy.DBMsgInsert(m_Sender, Receivers(), "<MSG/>", "ORDER-12", "OA.FLOW", false);
            m_Proxy.DBMsgInsert(m_Sender, Receivers(), "<MSG/>", "ORDER-13", "OA.OTHER", false);

            // With false, only the exact key under OA.FLOW is removed, which is id 1, together
            // with its receiver rows. ORDER-12 survives.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.DBMsgCancel("ORDER-1", "OA.FLOW", false));
            Assert.Equal(new object[] { 2L, 3L }, Rows("SELECT F_RECID FROM T_IM_APP_MSG ORDER BY F_RECID").Select(r => r[0]));
            Assert.Equal(new object[] { 2L, 3L }, Rows("SELECT DISTINCT F_RECID FROM T_IM_APP_MSG_RECEIVER ORDER BY F_RECID").Select(r => r[0]));

            // With true, ORDER-1 now also matches ORDER-12, so id 2 is removed. ORDER-13 stays
            // because its app code is OA.OTHER.
            Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.DBMsgCancel("ORDER-1", "OA.FLOW", true));
            Assert.Equal(new object[] { 3L }, Rows("SELECT F_RECID FROM T_IM_APP_MSG").Select(r => r[0]));
            Assert.Equal(new object[] { 3L }, Rows("SELECT DISTINCT F_RECID FROM T_IM_APP_MSG_RECEIVER").Select(r => r[0]));
        }

        [Fact]
        public void UserCodeToUserId_ResolvesThroughOrgUsers()
        {
            IM_UserUUID sender = new IM_UserUUID { nPlatID = 1, strUserCode = "zhangsan" };
            IM_MsgRecerverList codeList = new IM_MsgRecerverList();
            codeList.AddReceiver(3, "wangwu");
            codeList.AddReceiver(3, "nobody");
            // Both arguments are resolved in place: the sender gets its user id through ref, and
            // receivers whose code has no match are removed from the list.
            m_Proxy.UserCodeToUserId(ref sender, codeList);

            Assert.Equal(1001L, sender.nUserID);
            // Arr is enumerated through Cast, which shows that only wangwu is left, as user 1003,
            // and that it keeps platform 3.
            Assert.Equal(new[] { (3L, 1003L) }, codeList.Arr.Cast<IM_UserUUID>().Select(u => (u.nPlatID, u.nUserID)));
        }

        [Fact]
        public void SendByUserCode_UnknownSenderOrNoKnownReceiver_StoresNothing()
        {
            IM_MsgRecerverList codeList = new IM_MsgRecerverList();
            codeList.AddReceiver(1, "lisi");
            // An unknown sender gives IM_USER_NOT_EXIST. A receiver list with no known code gives
            // IM_RECVLIST_IS_NULL.
            Assert.Equal(SendMessageResult.IM_USER_NOT_EXIST, m_Proxy.SendCommonMessage(new IM_UserUUID { strUserCode = "nobody" }, codeList, m_AppInfo, m_MsgSet, "K", "x", true));

            IM_MsgRecerverList unknownList = new IM_MsgRecerverList();
            unknownList.AddReceiver(1, "nobody");
            Assert.Equal(SendMessageResult.IM_RECVLIST_IS_NULL, m_Proxy.SendPopupMessage(new IM_UserUUID { strUserCode = "zhangsan" }, unknownList, m_AppInfo, m_MsgSet, "K", "x", true));

            // Neither of the failed sends leaves a message row.
            Assert.Empty(Rows("SELECT * FROM T_IM_APP_MSG"));
        }

        [Fact]
        public void MessageIds_AreUniqueAcrossSends()
        {
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendAppMessage(m_Sender, Receivers(), "x", "OA", 1, false, false, false));
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendCommonMessage(m_Sender, Receivers(), m_AppInfo, m_MsgSet, "K" + i, "x"));
            }

            // The two send methods draw on one id sequence, so six sends get ids 1 to 6 in order.
            Assert.Equal(new object[] { 1L, 2L, 3L, 4L, 5L, 6L }, Rows("SELECT F_RECID FROM T_IM_APP_MSG ORDER BY F_RECID").Select(r => r[0]));
            // Six messages with three receivers each make 18 rows.
            Assert.Equal(18, Rows("SELECT * FROM T_IM_APP_MSG_RECEIVER").Count);
        }
    }
}
