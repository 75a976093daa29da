/*
 * Talks to a simulator-side server over one TCP socket with a request/reply protocol: each request
 * is a two-digit ASCII message id, optionally followed by an XML body, and ends with an ETX byte
 * (0x03). Replies use the same framing, so each getter sends an id, reads up to ETX via receive,
 * strips the two id digits and the trailing ETX, and deserializes the rest with XmlSerializer into
 * model types. The send methods serialize a list to XML and send it without waiting for a reply.
 * connect must succeed before any request; every request method checks the socket first and
 * returns null or false when it is missing or disconnected, and a failed receive drops the socket,
 * so later calls fail too until connect is called again. ManeuverData is the XML-serializable
 * maneuver record read by getManeuverData and written by sendManeuverData.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Communication {
    public class OrbiterConnector {

        /// <summary>
        /// Frame terminator: every message in both directions ends with this byte, and etxChar is
        /// the same value for appending to strings.
        /// </summary>
        const byte etx = 0x03;
        const char etxChar = (char)0x03;
        /// <summary>
        /// Request ids, sent as two zero-padded digits, e.g. 3 goes out as "03".
        /// </summary>
        const int msgId_getSolarSystem = 1;
        const int msgId_getFocusVesselData = 2;
        const int msgId_setManeuverList = 3;
        const int msgId_getManeuverData = 4;
        const int msgId_setTargetList = 5;
        const int msgId_getTargetList = 6;

        public string host;
        public int port;

        /// <summary>
        /// Null until connect creates it, and set back to null whenever connect, receive or
        /// disconnect gives up on the connection, so the next connect starts with a fresh socket.
        /// </summary>
        Socket sock = null;
        public bool connected { get { return sock != null && sock.Connected; } }

        public OrbiterConnector() {
        }

        /// <summary>
        /// Opens the connection to host and port and waits for the server's welcome, which must end
        /// with ETX; its content is not checked. Any exception, including a receive timeout, closes
        /// the socket and returns false.
        /// </summary>
        public bool connect() {
            if (sock == null) {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            try {
                sock.Connect(host, port); //read the initial welcome message
                // The 3000 ms timeout stays on the socket, so every later Receive in receive also
                // fails with a SocketException after 3 s of silence.
                sock.ReceiveTimeout = 3000;
                byte[] recvBuf = new byte[32];
                int received = 0;
                do {
                    // The welcome must fit in 32 bytes; a closed connection or a full buffer
                    // without ETX receives nothing more and fails the connect.
                    int rcv = sock.Receive(recvBuf, received, 32 - received, SocketFlags.None);
                    if (rcv == 0) throw new SocketException((int)SocketError.ConnectionReset);
                    received += rcv;
                } while (recvBuf[received - 1] != etx);
            }
            catch (Exception) {
                sock.Close();
                sock = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads until a chunk contains ETX and returns the total byte count, or 0 on a socket
        /// error, a closed connection or a full buffer; the connection is then dropped, so that a
        /// late reply is never read as the answer to the next request. Replies must fit in 64 KiB.
        /// </summary>
        private int receive(out byte[] rcvBuffer) {
            int rcvBufPos = 0, rcv;
            bool etxReceived = false;
            rcvBuffer = new byte[65536];
            do {
                try {
                    rcv = sock.Receive(rcvBuffer, rcvBufPos, 65536 - rcvBufPos, SocketFlags.None);
                    if (rcv == 0) throw new SocketException((int)SocketError.ConnectionReset);
                    // Scans only the bytes that just arrived, so earlier data is not rescanned; a
                    // chunk holding ETX anywhere ends the loop, and any bytes after it in that
                    // chunk are still counted.
                    for (int i = rcvBufPos + rcv - 1; i >= rcvBufPos; i--) {
                        if (rcvBuffer[i] == etx) {
                            etxReceived = true;
                        }
                    }
                    rcvBufPos += rcv;
                } catch (SocketException e) {
                    Trace.TraceError(e.Message);
                    sock.Close();
                    sock = null;
                    return 0;
                }
            } while (!etxReceived);
            return rcvBufPos;
        }

        /// <summary>
        /// Requests the celestial-body tree. Reply layout is two id digits, XML, then ETX; e.g.
        /// with 500 bytes received, desBuf gets 497 bytes from indices 2 to 498, leaving out the
        /// digits and the final byte. postDeserializationRecursive runs on the result before it is
        /// returned.
        /// </summary>
        public CelBodyData getSolarSystemData() {
            if (sock != null && sock.Connected) {
                ASCIIEncoding enc = new ASCIIEncoding();
                sock.Send(enc.GetBytes(msgId_getSolarSystem.ToString("D2") + etxChar));
                byte[] recvBuf;
                int recvBufPos = receive(out recvBuf);
                if (recvBufPos == 0) return null;
                // Decodes the whole 64 KiB buffer but traces only the text before the first ETX;
                // receive returns a non-zero count only after seeing an ETX, so IndexOf finds one.
                string headerString = enc.GetString(recvBuf);
                Trace.TraceInformation(headerString.Substring(0, headerString.IndexOf(etxChar)));
                Trace.Flush();

                XmlSerializer deserializer = new XmlSerializer(typeof(CelBodyData));
                byte[] desBuf = new byte[recvBufPos - 3];
                for (int i = 2, j = 0; i < recvBufPos - 1; i++, j++) {
                    desBuf[j] = recvBuf[i];
                }
                CelBodyData celBodies = (CelBodyData)deserializer.Deserialize(new MemoryStream(desBuf));
                celBodies.postDeserializationRecursive();
                return celBodies;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Same exchange as getSolarSystemData for the focus vessel, without a post-deserialization
        /// step.
        /// </summary>
        public VesselData getFocusVesselData() {
            if (sock != null && sock.Connected) {
                ASCIIEncoding enc = new ASCIIEncoding();
                sock.Send(enc.GetBytes(msgId_getFocusVesselData.ToString("D2") + etxChar));
                byte[] recvBuf;
                int recvBufPos = receive(out recvBuf);
                if (recvBufPos == 0) return null;
                string headerString = enc.GetString(recvBuf);
                Trace.TraceInformation(headerString.Substring(0, headerString.IndexOf(etxChar)));
                Trace.Flush();
                byte[] desBuf = new byte[recvBufPos - 3];
                for (int i = 2, j = 0; i < recvBufPos - 1; i++, j++) {
                    desBuf[j] = recvBuf[i];
                }

                XmlSerializer deserializer = new XmlSerializer(typeof(VesselData));
                return (VesselData)deserializer.Deserialize(new MemoryStream(desBuf));
            } else {
                return null;
            }
        }

        /// <summary>
        /// Sends "03", the serialized maneuver list and ETX as three separate writes that together
        /// form one ETX-terminated frame. The XML is built in memory first, so a serialization
        /// error returns false before anything is sent; a socket error during sending also returns
        /// false.
        /// </summary>
        public bool sendManeuverData(ManeuverList maneuvers) {
            if (sock != null && sock.Connected) {
                System.IO.MemoryStream sbuf = new System.IO.MemoryStream();
                XmlSerializer serializer;

                try {
                    serializer = new XmlSerializer(typeof(List<ManeuverData>));
                    serializer.Serialize(sbuf, maneuvers.GetManeuverDataList());
                }
                catch (InvalidOperationException e) {
                    Trace.TraceError(e.ToString());
                    return false;
                }

                try {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    // ToArray holds only the written bytes, not the unused capacity of the buffer.
                    Trace.TraceInformation(enc.GetString(sbuf.ToArray()));
                    Trace.Flush();

                    sock.Send(enc.GetBytes(msgId_setManeuverList.ToString("D2")));
                    sock.Send(sbuf.ToArray());
                    sock.Send(new byte[] { etx });
                } catch (SocketException e) {
                    Trace.TraceError(e.ToString());
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disconnect(false) leaves the socket unusable, so the field is cleared and the next
        /// connect builds a new one.
        /// </summary>
        internal void disconnect() {
            if (sock != null) {
                sock.Disconnect(false);
            }
            sock = null;
        }

        /// <summary>
        /// Same exchange as getFocusVesselData, deserializing the reply as a list of maneuver
        /// records.
        /// </summary>
        internal List<ManeuverData> getManeuverData() {
            if (sock != null && sock.Connected) {
                ASCIIEncoding enc = new ASCIIEncoding();
                sock.Send(enc.GetBytes(msgId_getManeuverData.ToString("D2") + etxChar));
                byte[] recvBuf;
                int recvBufPos = receive(out recvBuf);
                if (recvBufPos == 0) return null;
                string headerString = enc.GetString(recvBuf);
                Trace.TraceInformation(headerString.Substring(0, headerString.IndexOf(etxChar)));
                Trace.Flush();
                byte[] desBuf = new byte[recvBufPos - 3];
                for (int i = 2, j = 0; i < recvBufPos - 1; i++, j++) {
                    desBuf[j] = recvBuf[i];
                }

                XmlSerializer deserializer = new XmlSerializer(typeof(List<ManeuverData>));
                return (List<ManeuverData>)deserializer.Deserialize(new MemoryStream(desBuf));
            } else {
                return null;
            }
        }

        /// <summary>
        /// Same framing as sendManeuverData, with id 05 and the target names as an XML string list.
        /// </summary>
        internal bool sendTargetList(System.Collections.Generic.List<string> targets) {
            if (sock != null && sock.Connected) {
                System.IO.MemoryStream sbuf = new System.IO.MemoryStream();
                XmlSerializer serializer;

                try {
                    serializer = new XmlSerializer(typeof(List<string>));
                    serializer.Serialize(sbuf, targets);
                } catch (InvalidOperationException e) {
                    Trace.TraceError(e.ToString());
                    return false;
                }

                try {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    Trace.TraceInformation(enc.GetString(sbuf.ToArray()));
                    Trace.Flush();

                    sock.Send(enc.GetBytes(msgId_setTargetList.ToString("D2")));
                    sock.Send(sbuf.ToArray());
                    sock.Send(new byte[] { etx });
                } catch (SocketException e) {
                    Trace.TraceError(e.ToString());
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counterpart of sendTargetList: requests id 06 and deserializes the reply as a list of
        /// names.
        /// </summary>
        internal List<string> getTargetList() {
            if (sock != null && sock.Connected) {
                ASCIIEncoding enc = new ASCIIEncoding();
                sock.Send(enc.GetBytes(msgId_getTargetList.ToString("D2") + etxChar));
                byte[] recvBuf;
                int recvBufPos = receive(out recvBuf);
                if (recvBufPos == 0) return null;
                string headerString = enc.GetString(recvBuf);
                Trace.TraceInformation(headerString.Substring(0, headerString.IndexOf(etxChar)));
                Trace.Flush();
                byte[] desBuf = new byte[recvBufPos - 3];
                for (int i = 2, j = 0; i < recvBufPos - 1; i++, j++) {
                    desBuf[j] = recvBuf[i];
                }

                XmlSerializer deserializer = new XmlSerializer(typeof(List<string>));
                return (List<string>)deserializer.Deserialize(new MemoryStream(desBuf));
            } else {
                return null;
            }
        }
    }

    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and reads and writes the public
    /// fields.
    /// </summary>
    public class ManeuverData {
        public double mjdStart;
        public double mjdEnd;
        public string refBodyName;
        public Vector3d thrustDir;
        public double deltaV;
        public ManeuverData() {
            mjdStart = mjdEnd = 0;
            refBodyName = "";
            thrustDir = new Vector3d();
            deltaV = 0;
        }
        /// <summary>
        /// Converts seconds to days, e.g. 5,184,000,000 s / 86,400 = MJD 60000. The reference body
        /// is kept by name only.
        /// </summary>
        public ManeuverData(Maneuver maneuver) {
            this.mjdStart = maneuver.mjdSecondsStart / Constants.SecondsPerDay;
            this.mjdEnd = maneuver.mjdSecondsEnd / Constants.SecondsPerDay;
            this.refBodyName = maneuver.referenceBody.name;
            this.thrustDir = maneuver.ThrustDir;
            this.deltaV = maneuver.deltaV;
        }
    }
}
