/*
 * Carries a list of process names for the service to monitor. Each name is stored in Body as a
 * length-prefixed ASCII string, after a two-byte count of names. GetBytes builds Body and then
 * returns base.GetBytes. Parse lets base.Parse run first and then decodes Body from offset 0.
 */
using BelneVo.Service.PacketBase;
using System;
using System.Text;
using System.Collections.Generic;

namespace BelneVo.Service.Client.Packet{

    public class BelneVoAskForMonitorGameRequestPkt : CYROTOPacket
    {
        public List<string> ProcessName { get; set; }

        public BelneVoAskForMonitorGameRequestPkt() :
            base(PacketType.Request,
                 CommandId.ClientAskForMonitorGameRequest,
                 0,
                 ResultCode.UnknownError)
        {
            ProcessName = new List<string>();
        }

        /// <summary>
        /// Copies the given names into the empty list that the parameterless constructor created.
        /// </summary>
        public BelneVoAskForMonitorGameRequestPkt(IList< string > processName) :this()
        {
            ProcessName.AddRange(processName);
        }

        public override void Parse(byte[] arrayOfBytes)
        {
            base.Parse(arrayOfBytes);
            int startP = 0;

            ushort size =BitConverter.ToUInt16(Body, startP);
            startP += 2;
            if (size > 0)
            {
                ProcessName.Clear();
                for (int i = 0; i < size; i++)
                {
                    int len =BitConverter.ToUInt16(Body, startP);
                    startP += 2;
                    // Names are trimmed of surrounding whitespace on read, so a name that starts
                    // or ends with spaces does not round-trip unchanged.
                    ProcessName.Add(Encoding.ASCII.GetString(Body, startP, len).Trim());
                    startP += len;
                }
            }
        }

        public override byte[ ] GetBytes()
        {
            ushort size = (ushort)ProcessName.Count;
            int start = 0;
            // Two bytes hold the count, plus two for each length prefix; the name bytes are added
            // in the loop. For "ab" and "xyz": 2 + 4 = 6, then 6 + 2 + 3 = 11 bytes, laid out as
            // count 2, length 2, "ab", length 3, "xyz".
            int bodyLen = 2 + 2 * size;
            if (size == 0)
            {
                Body = new byte[bodyLen];
                Array.Copy(BitConverter.GetBytes(size), 0, Body, start, 2);
                start += 2;
            }
            else {
                List<byte[ ]> processBytes = new List<byte[ ]>();
                for (int i = 0; i < size; i++)
                {
                    // Encoding.ASCII turns each character outside ASCII into one '?' byte.
                    byte[ ] nameBytes = Encoding.ASCII.GetBytes(ProcessName[i]);
                    ushort nameLen = (ushort)(nameBytes.Length);
                    bodyLen += nameLen;
                    processBytes.Add(BitConverter.GetBytes(nameLen));
                    processBytes.Add(nameBytes);
                }

                Body = new byte[bodyLen];
                Array.Copy(BitConverter.GetBytes(size), 0, Body, start, 2);
                start += 2;
                foreach (byte[ ] temp in processBytes)
                {
                    Array.Copy(temp, 0, Body, start, temp.Length);
                    start += temp.Length;
                }
            }
            
            return base.GetBytes();
        }
    }
}
