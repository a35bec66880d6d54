/*
 * Result codes for sending a message, with fixed integer values: zero means success and the
 * nonzero values name kinds of failure.
 */
using System.Data.Common;
using VALRELIO.Services;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.IM.Message
{
    public enum SendMessageResult
    {
        IM_INVOKE_SUCCESS = 0,//成功发送
        IM_INVOKE_FAIL = 1,     //发送失败
        IM_DB_ERR = 2,
        IM_USER_NOT_EXIST = 3,
        IM_RECVLIST_IS_NULL=4,
    }
}
