/*
 * Stores file metadata as FileRecord documents in the MongoDB "files" collection, keyed by the sid
 * string rather than the Mongo Id. Deletion is soft: a record counts as deleted once deletedDate
 * is set. Every update and read filters on a null deletedDate, so deleted records are never
 * returned or changed. Each method fetches the collection handle from the shared database, so the
 * instance holds no per-call state.
 */
namespace Obvetro.Workflow.AppService.Files
{
    using System;
    using System.Collections.Generic;
    using MongoDB.Bson;
    using MongoDB.Driver;

    /// <summary>
    /// Document shape for one stored file; sid is the lookup key used by every query, and owners
    /// starts as an empty list rather than null.
    /// </summary>
    public class FileRecord
    {
        public ObjectId Id { get; set; }
        public string sid { get; set; }
        public string originalFilename { get; set; }
        public string contentType { get; set; }
        public long size { get; set; }
        public List<Owner> owners { get; set; } = new List<Owner>();
        public DateTime createdDate { get; set; }
        public DateTime modifiedDate { get; set; }
        /// <summary>
        /// Null means live; NotDeletedFilter depends on this staying null until SoftDelete runs.
        /// </summary>
        public DateTime? deletedDate { get; set; }
    }

    public class Owner
    {
        public string ownerType { get; set; }
        public string ownerSid { get; set; }
    }
    /// <summary>
    /// Thin repository over one MongoDB database; all methods target the same collection name.
    /// </summary>
    public class Files
    {
        private readonly IMongoDatabase _database;
        private const string CollectionName = "files";

        /// <summary>
        /// Opens a MongoClient from the connection string and keeps only the database handle.
        /// </summary>
        public Files(string connectionString, string databaseName)
        {
            var client = new MongoClient(connectionString);
            _database = client.GetDatabase(databaseName);
        }

        /// <summary>
        /// Mongo's equality-with-null match selects documents where deletedDate is null or absent,
        /// so records stored without the field also count as live.
        /// </summary>
        private FilterDefinition<FileRecord> NotDeletedFilter =>
            Builders<FileRecord>.Filter.Eq(f => f.deletedDate, null);

        /// <summary>
        /// Uses one timestamp for both dates, so a new record has createdDate equal to
        /// modifiedDate.
        /// </summary>
        private FileRecord CreateFileRecord(string key, string filename, string contentType,
            long size, List<Owner> owners)
        {
            var now = DateTime.UtcNow;
            
            return new FileRecord
            {
                sid = key,
                originalFilename = filename,
                contentType = contentType,
                size = size,
                owners = owners,
                createdDate = now,
                modifiedDate = now,
                deletedDate = null
            };
        }
        
        /// <summary>
        /// Does not check for an existing record with the same sid, so calling it twice stores two
        /// documents with that key.
        /// </summary>
        public void InsertFileRecord(string key, string filename, string contentType,
            long size, List<Owner> owners)
        {
            var collection = _database.GetCollection<FileRecord>(CollectionName);
            var record = CreateFileRecord(key, filename, contentType, size, owners);
            collection.InsertOne(record);
        }

        /// <summary>
        /// Replaces the whole owners list of the live record with this sid, creating the record if
        /// no live one exists.
        /// </summary>
        public void UpdateFileOwners(string sid, List<Owner> newOwners)
        {
            var collection = _database.GetCollection<FileRecord>(CollectionName);

            // A soft-deleted record does not match, so the upsert then inserts a fresh document
            // with the same sid instead of reviving the deleted one.
            var filter =
                Builders<FileRecord>.Filter.And(
                    Builders<FileRecord>.Filter.Eq(f => f.sid, sid),
                    this.NotDeletedFilter);

            // The SetOnInsert fields apply only when the upsert creates the document; on an
            // existing record only owners and modifiedDate change.
            var update =
                Builders<FileRecord>.Update
                    .SetOnInsert(f => f.sid, sid)
                    .SetOnInsert(f => f.createdDate, DateTime.UtcNow)
                    .Set(f => f.owners, newOwners)
                    .Set(f => f.modifiedDate, DateTime.UtcNow);

            // UpdateOne touches at most one matching document even if several live records share
            // the sid.
            collection.UpdateOne(filter, update, new UpdateOptions { IsUpsert = true });
        }

        /// <summary>
        /// Marks the live record with this sid as deleted; when there is none, the update matches
        /// nothing and no error is raised.
        /// </summary>
        public void SoftDelete(string sid)
        {
            var collection = _database.GetCollection<FileRecord>(CollectionName);
            
            // Excluding already deleted records keeps the first deletedDate on repeated calls.
            var filter =
                Builders<FileRecord>.Filter.And(
                    Builders<FileRecord>.Filter.Eq(f => f.sid, sid),
                    NotDeletedFilter);
            
            var update =
                Builders<FileRecord>.Update
                    .Set(f => f.deletedDate, DateTime.UtcNow)
                    .Set(f => f.modifiedDate, DateTime.UtcNow);

            // No upsert option here, so deleting an unknown sid never creates a document.
            collection.UpdateOne(filter, update);
        }

        /// <summary>
        /// Returns the first live record with this sid, or null when none exists or it has been
        /// soft-deleted.
        /// </summary>
        public FileRecord GetBySid(string sid)
        {
            var collection = _database.GetCollection<FileRecord>(CollectionName);
            
            var filter =
                Builders<FileRecord>.Filter.And(
                    Builders<FileRecord>.Filter.Eq(f => f.sid, sid),
                    NotDeletedFilter);
            
            return collection.Find(filter).FirstOrDefault();
        }
    }
}
