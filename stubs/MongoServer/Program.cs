// Stand-in MongoDB server (see README): no MongoDB server can be had here, so this answers the
// MongoDB wire protocol on a local port for what MongoData's calls send through the real driver.
// It keeps documents in memory by database and collection and does the work on them: filters with
// plain values (equality), the field operators $eq, $ne, $gt, $gte, $lt, $lte, $in, $nin, $exists
// and the top-level $and, $or, $nor (any other operator gets an error reply), ascending or
// descending sort, field exclusion, $set, and returning the updated document. In equality a
// regular expression matches a string by its pattern, a missing field counts as null, and an
// array field matches when the whole array or any element does ($ne, $nin: none of them).
// Start: mono MongoServer.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>
    /// Serves MongoDB wire-protocol requests on a local port, one background thread per client.
    /// Serve reads each framed message, ReplyToQuery or ReplyToMsg unpacks the command, and Run
    /// hands it to Execute, turning any exception into an ok 0 reply. Every collection lives in one
    /// shared dictionary keyed "database.collection", and its list is locked while a command works
    /// on it.
    /// </summary>
    static class Program
    {
        const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

        static readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        static int lastRequestId;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        int requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        int opCode = reader.ReadInt32();
                        byte[] body = reader.ReadBytes(length - 16);
                        byte[] reply = opCode == OpQuery ? ReplyToQuery(body) : ReplyToMsg(body);
                        int replyOp = opCode == OpQuery ? OpReply : OpMsg;
                        var writer = new BinaryWriter(stream);
                        writer.Write(16 + reply.Length);
                        writer.Write(Interlocked.Increment(ref lastRequestId));
                        writer.Write(requestId);
                        writer.Write(replyOp);
                        writer.Write(reply);
                        writer.Flush();
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        /// <summary>OP_QUERY on a $cmd collection: the driver's opening handshake.</summary>
        static byte[] ReplyToQuery(byte[] body)
        {
            var input = new MemoryStream(body);
            var reader = new BinaryReader(input);
            reader.ReadInt32();
            string collection = ReadCString(reader);
            reader.ReadInt32();
            reader.ReadInt32();
            BsonDocument command = BsonSerializer.Deserialize<BsonDocument>(new BsonBinaryReader(input));
            if (command.Contains("$query")) command = command["$query"].AsBsonDocument;
            byte[] document = Run(command, collection.Substring(0, collection.IndexOf('.'))).ToBson();
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            writer.Write(0);
            writer.Write(0L);
            writer.Write(0);
            writer.Write(1);
            writer.Write(document);
            return output.ToArray();
        }

        /// <summary>OP_MSG: a body section, and document sequences that join it as arrays.</summary>
        static byte[] ReplyToMsg(byte[] body)
        {
            var input = new MemoryStream(body);
            var reader = new BinaryReader(input);
            uint flags = reader.ReadUInt32();
            long end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            var sequences = new BsonDocument();
            while (input.Position < end)
            {
                if (reader.ReadByte() == 0)
                {
                    command = BsonSerializer.Deserialize<BsonDocument>(new BsonBinaryReader(input));
                    continue;
                }
                long sectionEnd = input.Position + reader.ReadInt32();
                string name = ReadCString(reader);
                var documents = new BsonArray();
                while (input.Position < sectionEnd)
                    documents.Add(BsonSerializer.Deserialize<BsonDocument>(new BsonBinaryReader(input)));
                sequences[name] = documents;
            }
            command.Merge(sequences);
            var output = new MemoryStream();
            output.Write(new byte[5], 0, 5);
            byte[] document = Run(command, command["$db"].AsString).ToBson();
            output.Write(document, 0, document.Length);
            return output.ToArray();
        }

        static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte()) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        static BsonDocument Run(BsonDocument command, string database)
        {
            try
            {
                return Execute(command, database);
            }
            catch (Exception ex)
            {
                return new BsonDocument { { "ok", 0 }, { "errmsg", ex.Message }, { "code", 2 } };
            }
        }

        static BsonDocument Execute(BsonDocument command, string database)
        {
            string name = command.GetElement(0).Name;
            switch (name.ToLower())
            {
                case "ismaster":
                case "hello":
                    // The handshake reply is fixed, with maxWireVersion 8 whatever the client
                    // asks, whereas a MongoDB server reports the wire range of its own version.
                    return new BsonDocument
                    {
                        { "ismaster", true }, { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 },
                        { "maxWireVersion", 8 }, { "ok", 1 }
                    };
                case "ping":
                    return new BsonDocument("ok", 1);
            }
            List<BsonDocument> documents = Collection(database + "." + command[0].AsString);
            lock (documents)
            {
                switch (name)
                {
                    // No _id is added and a duplicate _id is not refused here, unlike MongoDB,
                    // which adds a missing _id and rejects a duplicate through the unique _id
                    // index.
                    case "insert":
                        documents.AddRange(command["documents"].AsBsonArray.Select(d => d.AsBsonDocument));
                        return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1 } };
                    case "update":
                        int updated = 0;
                        // The upsert flag is not read, so an update that matches nothing inserts
                        // nothing, unlike MongoDB.
                        foreach (BsonDocument update in command["updates"].AsBsonArray)
                            foreach (BsonDocument match in Matches(documents, update["q"].AsBsonDocument).Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1))
                            {
                                Set(match, update["u"].AsBsonDocument);
                                updated++;
                            }
                        return new BsonDocument { { "n", updated }, { "nModified", updated }, { "ok", 1 } };
                    case "delete":
                        int deleted = 0;
                        foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                            foreach (BsonDocument match in Matches(documents, delete["q"].AsBsonDocument).Take(delete["limit"].ToInt32() == 0 ? int.MaxValue : 1).ToList())
                            {
                                documents.Remove(match);
                                deleted++;
                            }
                        return new BsonDocument { { "n", deleted }, { "ok", 1 } };
                    case "count":
                        return new BsonDocument { { "n", Matches(documents, command.GetValue("query", new BsonDocument()).AsBsonDocument).Count() }, { "ok", 1 } };
                    case "find":
                        // skip is not read, unlike in MongoDB, and the whole result comes back in
                        // the first batch with cursor id 0.
                        IEnumerable<BsonDocument> found = Sorted(Matches(documents, command.GetValue("filter", new BsonDocument()).AsBsonDocument), command.GetValue("sort", null));
                        if (command.Contains("limit")) found = found.Take(command["limit"].ToInt32());
                        var batch = new BsonArray(found.Select(d => Project(d, command.GetValue("projection", null))));
                        return new BsonDocument
                        {
                            { "cursor", new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", database + "." + command[0].AsString } } },
                            { "ok", 1 }
                        };
                    case "findAndModify":
                        // The remove and upsert options are not read, unlike MongoDB's
                        // findAndModify; when nothing matches, nothing changes and value is null.
                        BsonDocument first = Sorted(Matches(documents, command["query"].AsBsonDocument), command.GetValue("sort", null)).FirstOrDefault();
                        BsonDocument before = first == null ? null : first.DeepClone().AsBsonDocument;
                        if (first != null) Set(first, command["update"].AsBsonDocument);
                        BsonDocument value = command.GetValue("new", false).ToBoolean() ? first : before;
                        return new BsonDocument
                        {
                            { "lastErrorObject", new BsonDocument { { "n", first == null ? 0 : 1 }, { "updatedExisting", first != null } } },
                            { "value", value == null ? (BsonValue)BsonNull.Value : Project(value, command.GetValue("fields", null)) },
                            { "ok", 1 }
                        };
                }
            }
            return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: '" + name + "'" }, { "code", 59 } };
        }

        static List<BsonDocument> Collection(string fullName)
        {
            lock (collections)
            {
                List<BsonDocument> documents;
                if (!collections.TryGetValue(fullName, out documents)) collections[fullName] = documents = new List<BsonDocument>();
                return documents;
            }
        }

        /// <summary>Documents the filter matches; the filter is read before any document, so an operator not applied here is refused.</summary>
        static IEnumerable<BsonDocument> Matches(List<BsonDocument> documents, BsonDocument filter)
        {
            return documents.Where(Test(filter));
        }

        /// <summary>Every element of the filter must hold: $and, $or, $nor over filters, or a field's value or operators.</summary>
        static Func<BsonDocument, bool> Test(BsonDocument filter)
        {
            var tests = new List<Func<BsonDocument, bool>>();
            foreach (BsonElement element in filter)
            {
                string field = element.Name;
                if (field.StartsWith("$"))
                {
                    List<Func<BsonDocument, bool>> parts = element.Value.AsBsonArray.Select(f => Test(f.AsBsonDocument)).ToList();
                    switch (field)
                    {
                        case "$and": tests.Add(d => parts.All(p => p(d))); break;
                        case "$or": tests.Add(d => parts.Any(p => p(d))); break;
                        case "$nor": tests.Add(d => !parts.Any(p => p(d))); break;
                        default: throw new NotSupportedException("unknown top level operator: " + field);
                    }
                    continue;
                }
                BsonDocument operators = element.Value as BsonDocument;
                if (operators == null || operators.ElementCount == 0 || !operators.GetElement(0).Name.StartsWith("$"))
                {
                    BsonValue value = element.Value;
                    tests.Add(d => Holds(d, field, v => Equal(v, value)));
                    continue;
                }
                foreach (BsonElement op in operators)
                {
                    BsonValue operand = op.Value;
                    switch (op.Name)
                    {
                        case "$eq": tests.Add(d => Holds(d, field, v => Equal(v, operand))); break;
                        case "$ne": tests.Add(d => !Holds(d, field, v => Equal(v, operand))); break;
                        case "$gt": tests.Add(d => Holds(d, field, v => Compare(v, operand) > 0)); break;
                        case "$gte": tests.Add(d => Holds(d, field, v => Compare(v, operand) >= 0)); break;
                        case "$lt": tests.Add(d => Holds(d, field, v => Compare(v, operand) < 0)); break;
                        case "$lte": tests.Add(d => Holds(d, field, v => Compare(v, operand) <= 0)); break;
                        case "$in": tests.Add(d => Holds(d, field, v => operand.AsBsonArray.Any(o => Equal(v, o)))); break;
                        case "$nin": tests.Add(d => !Holds(d, field, v => operand.AsBsonArray.Any(o => Equal(v, o)))); break;
                        case "$exists": tests.Add(d => d.Contains(field) == operand.ToBoolean()); break;
                        default: throw new NotSupportedException("unknown operator: " + op.Name);
                    }
                }
            }
            return d => tests.All(t => t(d));
        }

        /// <summary>Whether the test holds for the field's value (null when the field is missing) or, where that is an array, for any of its elements.</summary>
        static bool Holds(BsonDocument document, string field, Func<BsonValue, bool> test)
        {
            BsonValue value = document.GetValue(field, BsonNull.Value);
            return test(value) || value.IsBsonArray && value.AsBsonArray.Any(test);
        }

        /// <summary>Equality, where a regular expression matches a string by its pattern and options.</summary>
        static bool Equal(BsonValue value, BsonValue operand)
        {
            if (operand.IsBsonRegularExpression && value.IsString) return operand.AsBsonRegularExpression.ToRegex().IsMatch(value.AsString);
            return Compare(value, operand) == 0;
        }

        /// <summary>The value compared with the operand, or null when the two are of kinds MongoDB
        /// does not order against each other (numbers compare with numbers).</summary>
        static int? Compare(BsonValue value, BsonValue operand)
        {
            if (value.BsonType != operand.BsonType && !(value.IsNumeric && operand.IsNumeric)) return null;
            return value.CompareTo(operand);
        }

        static IEnumerable<BsonDocument> Sorted(IEnumerable<BsonDocument> documents, BsonValue sort)
        {
            if (sort == null) return documents;
            IOrderedEnumerable<BsonDocument> sorted = documents.OrderBy(d => 0);
            foreach (BsonElement key in sort.AsBsonDocument)
            {
                Func<BsonDocument, BsonValue> field = d => d.GetValue(key.Name, BsonNull.Value);
                sorted = key.Value.ToInt32() < 0 ? sorted.ThenByDescending(field) : sorted.ThenBy(field);
            }
            return sorted;
        }

        /// <summary>Applies an update's $set fields.</summary>
        static void Set(BsonDocument document, BsonDocument update)
        {
            // Only $set is applied, and other update operators such as $inc or $unset are ignored,
            // where MongoDB applies them; an update with no $set throws, and Run turns that into
            // an error reply.
            foreach (BsonElement field in update["$set"].AsBsonDocument) document[field.Name] = field.Value;
        }

        /// <summary>Leaves out the fields a projection excludes (value 0).</summary>
        static BsonDocument Project(BsonDocument document, BsonValue projection)
        {
            // A projection value of 1 keeps every field here, whereas MongoDB then returns only
            // the included fields and _id.
            BsonDocument copy = document.DeepClone().AsBsonDocument;
            if (projection != null)
                foreach (BsonElement field in projection.AsBsonDocument)
                    if (field.Value.ToInt32() == 0) copy.Remove(field.Name);
            return copy;
        }
    }
}
