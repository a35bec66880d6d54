using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using VALRELIO.IM.Message;
using VALRELIO.Stubs;
using Xunit;

namespace VALRELIO.IM.Message.Tests
{
    // 两个经SQL Server连接串发送的旧接口，对端是 stubs/ 中的 SqlServerStandIn
    public class SqlServerSendTests
    {
        private readonly AppMessageProxy m_Proxy = new AppMessageProxy();
        private readonly IM_UserUUID m_Sender = new IM_UserUUID { nPlatID = 1, nUserID = 1001 };

        private static IM_MsgRecerverList Receivers()
        {
            IM_MsgRecerverList recvList = new IM_MsgRecerverList();
            recvList.AddReceiver(1, 1002);
            recvList.AddReceiver(2, 1003);
            return recvList;
        }

        // 收到的语句为每个接收者插入一行，XML包作为 @F_XMLCONTENT
        private static XElement AssertReceived(SqlServerStandIn server)
        {
            // Single() requires each send to arrive as one batch, a single RPC request.
            SqlServerStandIn.Request request = server.Requests.Single();
            Assert.Contains("insert into T_IM_APP_MSG(", request.Statement);
            // Receiver rows are written with literal values, the user id and then the platform,
            // sharing the @MSGID of the message insert.
            Assert.Contains("insert into T_IM_APP_MSG_RECEIVER values(@MSGID,1002,1);", request.Statement);
            Assert.Contains("insert into T_IM_APP_MSG_RECEIVER values(@MSGID,1003,2);", request.Statement);
            // A leading byte order mark character is trimmed before parsing.
            XElement packet = XDocument.Parse(request.Parameters["@F_XMLCONTENT"].TrimStart('\uFEFF')).Root;
            Assert.Equal(new[] { "1:1002", "2:1003" }, packet.Element("TO").Elements("USR").Select(u => u.Attribute("SID").Value + ":" + u.Value).OrderBy(s => s));
            return packet;
        }

        [Fact]
        public void SendMessageByUserID_SendsBatchWithPacket()
        {
            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                // The true in the online position is expected to come out as ONLINE "1" in the
                // packet.
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendMessageByUserID(m_Sender, Receivers(), "请审批", "OA", 3, true, false, server.ConnectionString));
                XElement packet = AssertReceived(server);
                Assert.Equal(new[] { "OA", "1", "请审批" }, new[] { packet.Attribute("UNAME").Value, packet.Attribute("ONLINE").Value, packet.Element("MSG").Value });
            }
        }

        [Fact]
        public void SendPopUpAndCommonMessageByUserID_SendsPopupPacket()
        {
            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendPopUpAndCommonMessageByUserID(m_Sender, Receivers(), "http://oa/flow/1", "OA", 3, false, true, server.ConnectionString, "OA.FLOW", "流程审批", "张三"));
                XElement packet = AssertReceived(server);
                Assert.Equal(new[] { "1", "OA.FLOW", "张三" }, new[] { packet.Attribute("MST").Value, packet.Attribute("APPCODE").Value, packet.Attribute("UNAME").Value });
            }
        }

        // 连接池只有一个连接：每次发送后须归还，下一次发送才能取到
        [Fact]
        public void SqlServerSends_ReturnConnectionToPool()
        {
            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                // With a pool of one connection, a send that kept its connection would make the
                // next open wait for it and fail after two seconds.
                string strConn = server.ConnectionString + ";Max Pool Size=1;Connect Timeout=2";
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendMessageByUserID(m_Sender, Receivers(), "x", "OA", 1, false, false, strConn));
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendPopUpAndCommonMessageByUserID(m_Sender, Receivers(), "x", "OA", 1, false, false, strConn, "OA.FLOW", "", ""));
                Assert.Equal(SendMessageResult.IM_INVOKE_SUCCESS, m_Proxy.SendMessageByUserID(m_Sender, Receivers(), "x", "OA", 1, false, false, strConn));
            }
        }

        [Fact]
        public void SendMessageByUserID_NoServer_GivesDbError()
        {
            // Binding to port 0 picks a free port, and stopping the listener right away leaves
            // that port with nobody listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Connect Timeout=2 keeps the refused connection from holding up the test.
            Assert.Equal(SendMessageResult.IM_DB_ERR, m_Proxy.SendMessageByUserID(m_Sender, Receivers(), "x", "OA", 1, false, false, "Server=127.0.0.1," + nPort + ";User Id=im;Password=im;Connect Timeout=2"));
        }
    }
}
