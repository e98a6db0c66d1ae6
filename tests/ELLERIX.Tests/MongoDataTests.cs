using System;
using System.Collections.Generic;
using System.Linq;
using ELLERIX.SqlWrapper;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace ELLERIX.Tests
{
    /// <summary>MongoData against the stand-in MongoDB server the test command starts on port 27117.</summary>
    public class MongoDataTests
    {
        /// <summary>
        /// The type the stored documents map to. A row inserted with Rank as the long 2L still
        /// reads back into the int property.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
            public int Rank { get; set; }
            public string State { get; set; }
            public List<string> Tags { get; set; }
        }

        private readonly string collection = "items" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly MongoData mongo = new MongoData("mongodb://127.0.0.1:27117", "ellerix");

        [Fact]
        public void InsertReadUpdateDeleteAndUpdateTheTopRecord()
        {
            mongo.InsertRow(new Dictionary<string, object> { { "Name", "b" }, { "Rank", 2L }, { "State", "new" } }, collection);
            mongo.InsertObject(new Item { Name = "a", Rank = 1, State = "new" }, collection);
            mongo.InsertObject(new Item { Name = "c", Rank = 3, State = "done", Tags = new List<string> { "gift", "rush" } }, collection);

            Assert.Equal(new[] { "b", "a", "c" }, mongo.GetRecords<Item>(collection).Select(i => i.Name));
            Assert.Equal(3, mongo.GetRecords<Item>(collection, "Name", "c").Single().Rank);
            // Matching on an array field finds a document whose array contains the value.
            Assert.Equal("c", mongo.GetRecords<Item>(collection, "Tags", "rush").Single().Name);
            Assert.Equal(new[] { "b", "a" }, mongo.GetRecords<Item>(collection, Builders<BsonDocument>.Filter.Eq("State", "new")).Select(i => i.Name));
            Assert.Equal(new[] { "b", "c" }, mongo.GetRecords<Item>(collection, Builders<BsonDocument>.Filter.Gt("Rank", 1)).Select(i => i.Name));

            // The new value comes before the old one. Only the first document whose State is "new"
            // changes, so b becomes open and a stays new.
            mongo.UpdateRow(collection, "State", "open", "new");
            Assert.Equal(new[] { "open", "new", "done" }, mongo.GetRecords<Item>(collection).Select(i => i.State));

            // Only a still has State "new", so it is updated to taken and returned as updated.
            // Sorting by Rank decides which document wins when several match.
            Item top = mongo.UpdateAndGetTopRecord<Item>(collection, "State", "new", "State", "taken", "Rank");
            Assert.Equal("a", top.Name);
            Assert.Equal("taken", top.State);
            // The filter matches b (open, Rank 2) and c (done, Rank 3). Sorting by Name picks b,
            // whose Rank becomes 9.
            top = mongo.UpdateAndGetTopRecord<Item>(collection, Builders<BsonDocument>.Filter.In("State", new[] { "open", "done" }), "Rank", 9, "Name");
            Assert.Equal("b", top.Name);
            Assert.Equal(9, top.Rank);

            Assert.True(mongo.DeleteRow(collection, "Name", "c"));
            Assert.Equal(new[] { "b", "a" }, mongo.GetRecords<Item>(collection).Select(i => i.Name));
        }

        [Fact]
        public void NothingMatchedGivesNullOrFalse()
        {
            mongo.InsertObject(new Item { Name = "a", Rank = 1, State = "new" }, collection);

            // An empty result comes back as null, not as an empty list.
            Assert.Null(mongo.GetRecords<Item>(collection, "Name", "z"));
            Assert.Null(mongo.GetRecords<Item>(collection, Builders<BsonDocument>.Filter.Eq("State", "gone")));
            Assert.Null(mongo.UpdateAndGetTopRecord<Item>(collection, "Name", "z", "State", "taken", "Rank"));
            Assert.False(mongo.DeleteRow(collection, "Name", "z"));
            Assert.Equal("new", mongo.GetRecords<Item>(collection).Single().State);
        }
    }
}
