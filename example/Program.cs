/*
 * Creates a fresh SQLite database from schema.sql, seeds three organisation users, then calls each
 * AppMessageProxy send method and one cancel, printing each result. LiteDB.ConnectionString is set
 * first because every LiteDB call opens its own connection from it. The two message tables are
 * then printed, and two calls are sent to a local SqlServerStandIn whose received statements and
 * @F_XMLCONTENT values are printed.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using VALRELIO.IM.Message;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Stubs;

// 调用方的准备：新建SQLite库并建表，加入几个组织用户
string strDbFile = Path.Combine(AppContext.BaseDirectory, "example.db");
// File.Delete does nothing when the file is missing, so a first run works too; deleting it makes
// the schema script run against an empty file every time.
File.Delete(strDbFile);
LiteDB.ConnectionString = "Data Source=" + strDbFile;
// The whole script is one command text with no parameters, and Microsoft.Data.Sqlite runs each
// ;-separated statement in turn.
LiteDB.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), null);
LiteDB.ExecuteNonQuery("INSERT INTO T_ORG_USER VALUES(1001,'zhangsan');INSERT INTO T_ORG_USER VALUES(1002,'lisi');INSERT INTO T_ORG_USER VALUES(1003,'wangwu');", null);

AppMessageProxy proxy = new AppMessageProxy();
IM_UserUUID sender = new IM_UserUUID { nPlatID = 1, nUserID = 1001, strUserName = "张三", strUserCode = "zhangsan" };
IM_MsgRecerverList recvList = new IM_MsgRecerverList();
recvList.AddReceiver(1, 1002);
recvList.AddReceiver(2, 1003);
IM_AppInfo appInfo = new IM_AppInfo { strFromApp = "OA", strAppCode = "OA.FLOW", strAppTitle = "流程审批" };
IM_MsgSetInfo msgSet = new IM_MsgSetInfo { nReserveDays = 3, bOnlyToOnline = false, bReadReply = true };

Console.WriteLine("count-change: " + proxy.SendCountChangeMessage(sender, recvList, appInfo, "FLOW-1"));
Console.WriteLine("common:       " + proxy.SendCommonMessage(sender, recvList, appInfo, msgSet, "FLOW-2", "请审批"));
Console.WriteLine("popup:        " + proxy.SendPopupMessage(sender, recvList, appInfo, msgSet, "FLOW-3", "http://oa/flow/3"));
Console.WriteLine("app:          " + proxy.SendAppMessage(sender, recvList, "http://oa/flow/4", "OA", 3, false, true, true));
IM_GroupInfo groupInfo = new IM_GroupInfo { nGroupId = 7, sGroupName = "项目组" };
IM_GroupMsgContent groupContent = new IM_GroupMsgContent { sContent = "周会改到三点", bIsToGroup = true };
Console.WriteLine("group:        " + proxy.SendGroupMessage(sender, recvList, groupInfo, groupContent, 2));

// This sender and list identify users by code (zhangsan, lisi, wangwu, matching the seeded
// T_ORG_USER rows) instead of numeric IDs, and they feed the SendPopupMessage call below that
// takes one more argument.
IM_UserUUID codeSender = new IM_UserUUID { nPlatID = 1, strUserCode = "zhangsan" };
IM_MsgRecerverList codeList = new IM_MsgRecerverList();
codeList.AddReceiver(1, "lisi");
codeList.AddReceiver(1, "wangwu");
Console.WriteLine("by user code: " + proxy.SendPopupMessage(codeSender, codeList, appInfo, msgSet, "FLOW-5", "请阅", true));
Console.WriteLine("cancel FLOW-3: " + proxy.DBMsgCancel("FLOW-3", "OA.FLOW", false));

// A separate connection on the same connection string reads what the tables hold after the calls
// above.
using (SqliteConnection conn = new SqliteConnection(LiteDB.ConnectionString))
{
    conn.Open();
    PrintRows(conn, "SELECT F_RECID,F_SENDUSR,F_ONLINE,F_CUSTOM_INFO,F_APPCODE,F_XMLCONTENT FROM T_IM_APP_MSG");
    PrintRows(conn, "SELECT * FROM T_IM_APP_MSG_RECEIVER");
}

// 两个旧接口经SQL Server连接串发送，对端是 stubs/ 中的 SqlServerStandIn
using (SqlServerStandIn server = new SqlServerStandIn())
{
    Console.WriteLine("by user id (SQL Server): " + proxy.SendMessageByUserID(sender, recvList, "请审批", "OA", 3, false, true, server.ConnectionString));
    Console.WriteLine("popup and common (SQL Server): " + proxy.SendPopUpAndCommonMessageByUserID(sender, recvList, "http://oa/flow/6", "OA", 3, false, true, server.ConnectionString, "OA.FLOW", "流程审批", "张三"));
    // Requests returns a copy taken under a lock, oldest first, so requests arriving during the
    // loop do not change what it iterates.
    foreach (SqlServerStandIn.Request request in server.Requests)
    {
        Console.WriteLine("SQL Server stand-in received: " + request.Statement);
        // The dictionary indexer throws KeyNotFoundException for a request that carried no
        // @F_XMLCONTENT parameter.
        Console.WriteLine("  @F_XMLCONTENT = " + request.Parameters["@F_XMLCONTENT"]);
    }
}

static void PrintRows(SqliteConnection conn, string strSQL)
{
    Console.WriteLine(strSQL);
    SqliteCommand cmd = conn.CreateCommand();
    cmd.CommandText = strSQL;
    using SqliteDataReader dr = cmd.ExecuteReader();
    while (dr.Read())
    {
        // A NULL column comes back as DBNull, whose ToString is an empty string, so it prints as a
        // blank between separators.
        string[] values = new string[dr.FieldCount];
        for (int i = 0; i < dr.FieldCount; i++)
            values[i] = dr[i].ToString();
        Console.WriteLine("  " + string.Join(" | ", values));
    }
}
