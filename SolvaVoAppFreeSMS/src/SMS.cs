/*
 * Splits a message into parts of at most 80 EUC-KR bytes. FragmentationRequired compares the
 * encoded length with 80. Fragment walks the bytes and treats any byte above 127 as the first of a
 * two-byte character, so that a character is never split across parts. Each part keeps the sender,
 * options and the same Recipients array.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
    public enum FragmentOptions
    {
        None = 0,
        ReverseOrder = 1,
        InsertIndices = 2
    }
    public class SMS
    {
        static Encoding KoreanEncoding = Encoding.GetEncoding("EUC-KR");
        public string MyNumber;
        public string[] Recipients;
        public string Message;
        public FragmentOptions Options;
        public bool FragmentationRequired
        {
            get
            {
                byte[] message = KoreanEncoding.GetBytes(this.Message);
                if (message.Length <= 80)
                    return false;
                else
                    return true;
            }
        }

        public SMS[] Fragment()
        {
            byte[] message = KoreanEncoding.GetBytes(this.Message);
           
            List<string> contents = new List<string>();
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i < message.Length; )
            {
                if (message[i] > 127)
                {
                    // At 79 buffered bytes a two-byte character would make 81, so the buffer is
                    // flushed first. For example, 79 ASCII bytes followed by one Korean character
                    // give parts of 79 and 2 bytes.
                    if (ms.Position == 79)
                    {
                        contents.Add(KoreanEncoding.GetString(ms.ToArray()));
                        ms = new MemoryStream();
                    }
                    ms.Write(message, i, 2);
                    i += 2;
                }
                else
                {
                    ms.WriteByte(message[i]);
                    i++;
                }
                if (ms.Position == 80)
                {
                    contents.Add(KoreanEncoding.GetString(ms.ToArray()));
                    ms = new MemoryStream();
                }
            }
            // Adds the leftover tail. An empty message yields no parts at all.
            if (ms.Position > 0)
                contents.Add(KoreanEncoding.GetString(ms.ToArray()));

            List<SMS> objects = new List<SMS>();
            foreach (string content in contents)
            {
                objects.Add(new SMS() { MyNumber = this.MyNumber, Options = this.Options, Recipients = this.Recipients, Message = content });
            }
            return objects.ToArray();
        }
    }
}
