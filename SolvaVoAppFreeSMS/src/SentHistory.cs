/*
 * Holds one sent-message record: ID, send time, status, sender, recipients and text.
 */
using System;

namespace SolvaVo.App.FreeSMS
{
    public class SentHistory
    {
        public string ID;
        public DateTime Sent;
        public string Status;
        public String[] Recipients;
        public string Sender;
        public string Message;
    }
}
