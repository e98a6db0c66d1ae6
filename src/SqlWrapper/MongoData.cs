/*
 * Wraps one MongoDB database for callers that work with dictionaries, plain objects and generic
 * types instead of BSON. The constructor binds a client and database handle that every other
 * method uses. Each method fetches the named collection as BsonDocument and builds filters,
 * updates, sorts and projections with the driver's builders. Reads are turned into T by writing
 * the results as strict JSON and parsing that text with Newtonsoft. Writes go the other way, from
 * a dictionary or from Newtonsoft JSON into a BsonDocument, and errors are rethrown to the caller.
 */
using log4net;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using System;
using System.Collections.Generic;
using System.Web;

namespace ELLERIX.SqlWrapper
{
    public class MongoData : IDisposable
    {
        private string connectionString = string.Empty;
        MongoClient client = null;
        IMongoDatabase mongoDatabase = null;
        /// <summary>
        /// Strict mode writes BSON-specific values as extended JSON objects such as {"$oid": ...}
        /// instead of shell syntax like ObjectId(...), so the text the read methods produce is
        /// valid JSON that Newtonsoft can parse.
        /// </summary>
        JsonWriterSettings jsonSetting = new JsonWriterSettings() { OutputMode = JsonOutputMode.Strict };
        /// <summary>
        /// A bad connection string or database name throws here.
        /// </summary>
        public MongoData(string connString, string dbName)
        {
            try
            {
                // The database does not need to exist yet, since MongoDB creates databases and
                // collections on their first write.
                client = new MongoClient(connString);
                mongoDatabase = client.GetDatabase(dbName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Insert single record
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="collectionName"></param>
        public void InsertRow(Object entity, string collectionName)
        {
            try
            {
                BsonDocument document = new BsonDocument();
                // entity must implement IDictionary<string, object>, for example an ExpandoObject;
                // each key becomes a top-level field, and the driver adds an _id on insert when no
                // _id key is given.
                document.AddRange(entity as IDictionary<string, object>);
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                collection.InsertOne(document);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// update record
        /// </summary>
        /// <param name="collectionName"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="oldvalue"></param>
        public void UpdateRow(string collectionName, string key, Object value, Object oldvalue)
        {
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                // Matches documents whose key field currently equals oldvalue and sets that same
                // field to value, e.g. key "status", oldvalue "NEW", value "DONE" turns a NEW
                // document into DONE.
                var filter = Builders<BsonDocument>.Filter.Eq(key, oldvalue);
                var update = Builders<BsonDocument>.Update.Set(key, value);
                // UpdateOne changes only the first matching document; when none matches, nothing
                // changes and no error is raised.
                collection.UpdateOne(filter, update);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// delete single record
        /// </summary>
        /// <param name="collectionName"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool DeleteRow(string collectionName, string key, Object value)
        {
            bool status = false;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                var filter = Builders<BsonDocument>.Filter.Eq(key, value);
                // DeleteOne removes at most one matching document, so status is true only when one
                // was deleted and false when nothing matched.
                status = collection.DeleteOne(filter).DeletedCount > 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return status;
        }

        /// <summary>
        /// get all records from collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collectionName"></param>
        /// <returns></returns>
        public List<T> GetRecords<T>(string collectionName)
        {
            List<T> response = null;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                // An empty BsonDocument filter matches every document. _id is kept here, unlike in
                // the filtered overloads, so it appears in the JSON as {"$oid": ...}. An empty
                // collection yields "[]" and so an empty list, not null.
                var json = collection.Find(new BsonDocument()).ToList().ToJson(jsonSetting);
                response = JsonConvert.DeserializeObject<List<T>>(json);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// get records from collection with filter
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collectionName"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public List<T> GetRecords<T>(string collectionName, string key, Object value)
        {
            List<T> response = null;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                var filter = Builders<BsonDocument>.Filter.Eq(key, value);
                // The count and the fetch are separate round trips; when nothing matches, the
                // method returns null rather than an empty list, so callers must check for null.
                if (collection.Find(filter).Count() > 0)
                {
                    // _id is projected away so the JSON carries only the stored fields for T.
                    var json = collection.Find(filter).Project(Builders<BsonDocument>.Projection.Exclude("_id")).ToList().ToJson(jsonSetting);
                    response = JsonConvert.DeserializeObject<List<T>>(json);
                }
                else
                    response = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// get records from collection with filter
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collectionName"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<T> GetRecords<T>(string collectionName, FilterDefinition<BsonDocument> filter)
        {
            List<T> response = null;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                // Same flow as the key/value overload, but the caller builds the filter, e.g.
                // several conditions combined with Builders<BsonDocument>.Filter.
                if (collection.Find(filter).Count() > 0)
                {
                    var json = collection.Find(filter).Project(Builders<BsonDocument>.Projection.Exclude("_id")).ToList().ToJson(jsonSetting);
                    response = JsonConvert.DeserializeObject<List<T>>(json);
                }
                else
                    response = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// updates records in collection and return updated row
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collectionName"></param>
        /// <param name="whereColName"></param>
        /// <param name="whereColValue"></param>
        /// <param name="updateColName"></param>
        /// <param name="updateColValue"></param>
        /// <param name="orderByColName"></param>
        /// <returns></returns>
        public T UpdateAndGetTopRecord<T>(string collectionName, string whereColName, Object whereColValue, string updateColName, Object updateColValue,
            string orderByColName)
        {
            T response;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                var projectionDefinition = Builders<BsonDocument>.Projection.Exclude("_id");
                var filter = Builders<BsonDocument>.Filter.Eq(whereColName, whereColValue);
                var update = Builders<BsonDocument>.Update.Set(updateColName, updateColValue);
                // Because Sort is ascending on orderByColName, FindOneAndUpdate updates only the
                // first match in that order. ReturnDocument.After makes it return that document as
                // it is after the Set, without _id. E.g. with matches having SEQ 5, 3 and 9 and
                // orderByColName "SEQ", the SEQ 3 document is updated and returned.
                FindOneAndUpdateOptions<BsonDocument> findOneAndUpdateOptions = new FindOneAndUpdateOptions<BsonDocument>
                {
                    Projection = projectionDefinition,
                    Sort = Builders<BsonDocument>.Sort.Ascending(orderByColName),
                    ReturnDocument = ReturnDocument.After
                };
                // No match gives default(T), which is null for reference types.
                if (collection.Find(filter).Count() > 0)
                {
                    var json = collection.FindOneAndUpdate(filter, update, findOneAndUpdateOptions).ToJson(jsonSetting);
                    response = JsonConvert.DeserializeObject<T>(json);
                }
                else
                    response = default(T);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// updates records in collection and return updated row
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collectionName"></param>
        /// <param name="filter"></param>
        /// <param name="updateColName"></param>
        /// <param name="updateColValue"></param>
        /// <param name="orderByColName"></param>
        /// <returns></returns>
        public T UpdateAndGetTopRecord<T>(string collectionName, FilterDefinition<BsonDocument> filter, string updateColName, Object updateColValue,
            string orderByColName)
        {
            T response;
            try
            {
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                var projectionDefinition = Builders<BsonDocument>.Projection.Exclude("_id");
                var update = Builders<BsonDocument>.Update.Set(updateColName, updateColValue);
                // Same ordered single-document update as the key/value overload, with a filter
                // supplied by the caller.
                FindOneAndUpdateOptions<BsonDocument> findOneAndUpdateOptions = new FindOneAndUpdateOptions<BsonDocument>
                {
                    Projection = projectionDefinition,
                    Sort = Builders<BsonDocument>.Sort.Ascending(orderByColName),
                    ReturnDocument = ReturnDocument.After
                };
                if (collection.Find(filter).Count() > 0)
                {
                    var json = collection.FindOneAndUpdate(filter, update, findOneAndUpdateOptions).ToJson(jsonSetting);
                    response = JsonConvert.DeserializeObject<T>(json);
                }
                else
                    response = default(T);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// Insert single record
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="collectionName"></param>
        public void InsertObject<T>(T entity, string collectionName)
        {
            try
            {
                // The entity goes through Newtonsoft JSON first, so field names and values follow
                // Newtonsoft's serialization rules; for example, DateTime values arrive as JSON
                // strings and are stored as BSON strings, not BSON dates.
                string serializedObj = JsonConvert.SerializeObject(entity);
                BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(serializedObj);
                var collection = mongoDatabase.GetCollection<BsonDocument>(collectionName);
                collection.InsertOne(document);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Dispose()
        {
            // Only clears the references; after this, any method on the instance fails with a
            // NullReferenceException on mongoDatabase, which its catch rethrows.
            client = null;
            mongoDatabase = null;
        }

    }

}
