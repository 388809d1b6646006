// Stand-in for a MongoDB server (mongod), which can't be installed on this machine. It listens on
// 127.0.0.1 on the port given as its argument and speaks the part of MongoDB's wire protocol that the
// .NET driver uses: the legacy OP_QUERY handshake, answered with OP_REPLY, and OP_MSG. Messages are
// read and written with MongoDB.Bson. It knows the commands hello/isMaster, ping, buildInfo,
// createUser (users kept per database in memory for the life of the process) and endSessions; any other command gets MongoDB's "no such command"
// error. Every reply is computed from the request and the state kept here. No data is stored, no
// authentication is done, and no compression is offered.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MongoServerStandIn
{
    internal static class Program
    {
        private const int OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
        private const uint CHECKSUM_PRESENT = 1, MORE_TO_COME = 2;
        // MongoDB 4.4 speaks wire versions 0 to 9; the driver (3.x) needs 9 at least.
        private const int MIN_WIRE_VERSION = 0, MAX_WIRE_VERSION = 9;
        private const string VERSION = "4.4.0";
        private const int MAX_BSON_OBJECT_SIZE = 16 * 1024 * 1024, MAX_MESSAGE_SIZE = 48000000, MAX_WRITE_BATCH_SIZE = 100000;

        /// <summary>The users created, by database.</summary>
        private static readonly Dictionary<string, Dictionary<string, BsonDocument>> users = new Dictionary<string, Dictionary<string, BsonDocument>>();
        private static int iLastConnectionId, iLastRequestId;

        private static int Main(string[] args)
        {
            int iPort;
            if (args.Length != 1 || !int.TryParse(args[0], out iPort))
            {
                Console.Error.WriteLine("usage: mono mongo-server.exe <port>");
                return 2;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            Console.WriteLine("mongo-server stand-in (MongoDB {0}) listening on 127.0.0.1:{1}", VERSION, iPort);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                int iConnectionId = Interlocked.Increment(ref iLastConnectionId);
                new Thread(() => fnServe(client, iConnectionId)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers the messages of one connection until the client closes it.
        /// </summary>
        private static void fnServe(TcpClient client, int iConnectionId)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    while (true)
                    {
                        byte[] header = fnReadExactly(stream, 16);
                        if (header == null)
                            return;
                        int iLength = BitConverter.ToInt32(header, 0), iRequestId = BitConverter.ToInt32(header, 4), iOpCode = BitConverter.ToInt32(header, 12);
                        if (iLength < 16 || iLength > MAX_MESSAGE_SIZE)
                            return;
                        byte[] body = fnReadExactly(stream, iLength - 16);
                        if (body == null)
                            return;
                        if (iOpCode == OP_QUERY)
                            fnAnswerQuery(stream, body, iRequestId, iConnectionId);
                        else if (iOpCode == OP_MSG)
                            fnAnswerMsg(stream, body, iRequestId, iConnectionId);
                        else
                        {
                            Console.WriteLine("connection {0}: unsupported opcode {1}, closing", iConnectionId, iOpCode);
                            return;
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException)
            {
                // The client went away.
            }
            catch (Exception exception)
            {
                Console.WriteLine("connection {0}: {1}", iConnectionId, exception);
            }
        }

        /// <summary>
        /// OP_QUERY: flags, full collection name ("db.$cmd"), skip, count, the command (maybe wrapped
        /// in $query), an optional field selector. The answer is an OP_REPLY with one document.
        /// </summary>
        private static void fnAnswerQuery(Stream stream, byte[] body, int iRequestId, int iConnectionId)
        {
            int iPosition = 4;
            string strCollection = fnReadCString(body, ref iPosition);
            iPosition += 8;
            BsonDocument command = fnReadDocument(body, ref iPosition);
            if (command.ElementCount > 0 && (command.GetElement(0).Name == "$query" || command.GetElement(0).Name == "query") && command[0].IsBsonDocument)
                command = command[0].AsBsonDocument;
            string strDatabase = strCollection.Split('.')[0];
            byte[] reply = fnRunCommand(command, strDatabase, iConnectionId).ToBson();
            // Response flags, cursor id, starting from, number returned, the document.
            fnWriteMessage(stream, OP_REPLY, iRequestId, writer => { writer.Write(0); writer.Write(0L); writer.Write(0); writer.Write(1); writer.Write(reply); });
        }

        /// <summary>
        /// OP_MSG: flags, then sections up to the optional checksum: kind 0 is the command body, kind 1
        /// a document sequence (size, identifier, documents) that joins the body as an array. The
        /// answer is an OP_MSG with one body section, unless the client set moreToCome.
        /// </summary>
        private static void fnAnswerMsg(Stream stream, byte[] body, int iRequestId, int iConnectionId)
        {
            uint uFlags = BitConverter.ToUInt32(body, 0);
            int iEnd = body.Length - ((uFlags & CHECKSUM_PRESENT) != 0 ? 4 : 0);
            int iPosition = 4;
            BsonDocument command = null;
            List<BsonElement> sequences = new List<BsonElement>();
            while (iPosition < iEnd)
            {
                byte bKind = body[iPosition++];
                if (bKind == 0)
                    command = fnReadDocument(body, ref iPosition);
                else if (bKind == 1)
                {
                    int iSectionEnd = iPosition + BitConverter.ToInt32(body, iPosition);
                    iPosition += 4;
                    string strIdentifier = fnReadCString(body, ref iPosition);
                    BsonArray documents = new BsonArray();
                    while (iPosition < iSectionEnd)
                        documents.Add(fnReadDocument(body, ref iPosition));
                    sequences.Add(new BsonElement(strIdentifier, documents));
                }
                else
                    throw new InvalidDataException("unknown OP_MSG section kind " + bKind);
            }
            if (command == null)
                throw new InvalidDataException("OP_MSG without a body section");
            foreach (BsonElement sequence in sequences)
                command[sequence.Name] = sequence.Value;
            string strDatabase = command.GetValue("$db", "admin").ToString();
            BsonDocument reply = fnRunCommand(command, strDatabase, iConnectionId);
            // Flags, section kind 0 (body), the document.
            if ((uFlags & MORE_TO_COME) == 0)
                fnWriteMessage(stream, OP_MSG, iRequestId, writer => { writer.Write(0u); writer.Write((byte)0); writer.Write(reply.ToBson()); });
        }

        /// <summary>
        /// Runs one command against the server's state; the command's name is its first field.
        /// </summary>
        private static BsonDocument fnRunCommand(BsonDocument command, string strDatabase, int iConnectionId)
        {
            string strName = command.ElementCount > 0 ? command.GetElement(0).Name : string.Empty;
            Console.WriteLine("connection {0}: {1} on {2}", iConnectionId, strName, strDatabase);
            switch (strName)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return fnHello(command, strName, iConnectionId);
                case "ping":
                case "endSessions":
                    return new BsonDocument("ok", 1.0);
                case "buildInfo":
                case "buildinfo":
                    return new BsonDocument
                    {
                        { "version", VERSION },
                        { "gitVersion", "stand-in" },
                        { "versionArray", new BsonArray(Array.ConvertAll(VERSION.Split('.'), int.Parse)) { 0 } },
                        { "bits", IntPtr.Size * 8 },
                        { "debug", false },
                        { "maxBsonObjectSize", MAX_BSON_OBJECT_SIZE },
                        { "storageEngines", new BsonArray() },
                        { "ok", 1.0 }
                    };
                case "createUser":
                    return fnCreateUser(command, strDatabase);
                default:
                    return fnError(59, "CommandNotFound", string.Format("no such command: '{0}'", strName));
            }
        }

        /// <summary>
        /// The answer of a standalone server to hello/isMaster (the handshake and the heartbeats).
        /// </summary>
        private static BsonDocument fnHello(BsonDocument command, string strName, int iConnectionId)
        {
            BsonDocument reply = new BsonDocument();
            if (command.GetValue("helloOk", false).ToBoolean())
                reply.Add("helloOk", true);
            reply.Add(strName == "hello" ? "isWritablePrimary" : "ismaster", true);
            reply.Add("maxBsonObjectSize", MAX_BSON_OBJECT_SIZE);
            reply.Add("maxMessageSizeBytes", MAX_MESSAGE_SIZE);
            reply.Add("maxWriteBatchSize", MAX_WRITE_BATCH_SIZE);
            reply.Add("localTime", new BsonDateTime(DateTime.UtcNow));
            reply.Add("logicalSessionTimeoutMinutes", 30);
            reply.Add("connectionId", iConnectionId);
            reply.Add("minWireVersion", MIN_WIRE_VERSION);
            reply.Add("maxWireVersion", MAX_WIRE_VERSION);
            reply.Add("readOnly", false);
            // "db.user": the mechanisms of that user, if the user exists.
            if (command.Contains("saslSupportedMechs") && command["saslSupportedMechs"].IsString)
            {
                string strUser = command["saslSupportedMechs"].AsString;
                int iDot = strUser.IndexOf('.');
                lock (users)
                {
                    Dictionary<string, BsonDocument> usersOfDatabase;
                    if (iDot > 0 && users.TryGetValue(strUser.Substring(0, iDot), out usersOfDatabase) && usersOfDatabase.ContainsKey(strUser.Substring(iDot + 1)))
                        reply.Add("saslSupportedMechs", new BsonArray { "SCRAM-SHA-1", "SCRAM-SHA-256" });
                }
            }
            reply.Add("ok", 1.0);
            return reply;
        }

        /// <summary>
        /// createUser: name, pwd and roles; a user that exists in the database gets MongoDB's error.
        /// </summary>
        private static BsonDocument fnCreateUser(BsonDocument command, string strDatabase)
        {
            if (!command.Contains("roles") || !command["roles"].IsBsonArray)
                return fnError(9, "FailedToParse", "\"createUser\" command requires a \"roles\" array");
            if (strDatabase != "$external" && (!command.Contains("pwd") || !command["pwd"].IsString))
                return fnError(2, "BadValue", "Must provide a 'pwd' field for all user documents, except those with '$external' as the user's source db");
            string strUser = command["createUser"].ToString();
            lock (users)
            {
                Dictionary<string, BsonDocument> usersOfDatabase;
                if (!users.TryGetValue(strDatabase, out usersOfDatabase))
                    users[strDatabase] = usersOfDatabase = new Dictionary<string, BsonDocument>();
                if (usersOfDatabase.ContainsKey(strUser))
                    return fnError(51003, "Location51003", string.Format("User \"{0}@{1}\" already exists", strUser, strDatabase));
                usersOfDatabase[strUser] = new BsonDocument { { "user", strUser }, { "db", strDatabase }, { "roles", command["roles"] } };
            }
            return new BsonDocument("ok", 1.0);
        }

        private static BsonDocument fnError(int iCode, string strCodeName, string strMessage)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", strMessage }, { "code", iCode }, { "codeName", strCodeName } };
        }

        /// <summary>
        /// Writes a message: the header (length, request id, the request it answers, opcode), then the body.
        /// </summary>
        private static void fnWriteMessage(Stream stream, int iOpCode, int iResponseTo, Action<BinaryWriter> fnWriteBody)
        {
            MemoryStream message = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(message);
            writer.Write(0);
            writer.Write(Interlocked.Increment(ref iLastRequestId));
            writer.Write(iResponseTo);
            writer.Write(iOpCode);
            fnWriteBody(writer);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)message.Length);
            stream.Write(message.GetBuffer(), 0, (int)message.Length);
        }

        private static BsonDocument fnReadDocument(byte[] buffer, ref int iPosition)
        {
            int iLength = BitConverter.ToInt32(buffer, iPosition);
            BsonDocument document;
            using (MemoryStream memoryStream = new MemoryStream(buffer, iPosition, iLength))
                document = BsonSerializer.Deserialize<BsonDocument>(memoryStream);
            iPosition += iLength;
            return document;
        }

        private static string fnReadCString(byte[] buffer, ref int iPosition)
        {
            int iEnd = Array.IndexOf(buffer, (byte)0, iPosition);
            string strValue = Encoding.UTF8.GetString(buffer, iPosition, iEnd - iPosition);
            iPosition = iEnd + 1;
            return strValue;
        }

        /// <summary>
        /// Reads iCount bytes; null when the stream ends first.
        /// </summary>
        private static byte[] fnReadExactly(Stream stream, int iCount)
        {
            byte[] buffer = new byte[iCount];
            int iRead = 0;
            while (iRead < iCount)
            {
                int iNow = stream.Read(buffer, iRead, iCount - iRead);
                if (iNow == 0)
                    return null;
                iRead += iNow;
            }
            return buffer;
        }
    }
}
