/*
 * Plain value-type records for an instant message: where it came from, how it is kept and
 * delivered, who is addressed, which group it belongs to and what the group message holds. They
 * carry no logic, and as structs they are copied on assignment, so changing a field on a copy
 * leaves the original untouched.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using VALRELIO.Services;
using VALRELIO.Services.GSqlWraper;


namespace VALRELIO.IM.Message
{
    public struct IM_AppInfo
    {
        public string strFromApp; //消息来在哪  应用系统  
        public string strAppCode; //在应用消息上的操作代码
        public string strAppTitle;
    }

    public struct IM_MsgSetInfo
    {
        public int nReserveDays; //消息保存天数
        public bool bOnlyToOnline;//是否只发送给当前在线者，不需要库持久
        public bool bReadReply;//是否需要返回阅读回执
        public bool bOpenAsURL;
    }

    public struct IM_UserUUID
    {
        public Int64 nPlatID;
        public Int64 nUserID;
        public string strUserName;
        public string strUserCode;
    }

    public struct IM_GroupInfo
    {
        public Int64 nGroupId;
        public string sGroupName;
        public string sGroupType;
    }

    public struct IM_GroupMsgContent
    {
        public string sUrl;
        public bool bIsLink;
        public string sUrlContent;

        public string sContent;
        public bool bIsPop;
        public bool bIsToGroup;
    }
}
