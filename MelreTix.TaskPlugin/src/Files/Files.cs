/*
 * Writes file metadata to the "files" collection of the database named at construction.
 * InsertFileRecord adds a new document. UpdateFileOwners replaces the owners of the record matched
 * by sid, and creates that record if none matches.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;

namespace MelreTix.TaskPlugin.Files
{
    public class Files
    {
        private readonly IMongoDatabase _database;

        // ---------------- CONSTRUCTOR ----------------
        public Files(string connectionString, string databaseName)
        {
            var client = new MongoClient(connectionString);
            _database = client.GetDatabase(databaseName);
        }

        // ---------------- INSERT NEW FILE ----------------
        public void InsertFileRecord(
            string key,
            string filename,
            string contentType,
            long size,
            List<Owner> owners)
        {
            var collection = _database.GetCollection<FileRecord>("files");

            // The clock is read once, so createdDate and modifiedDate are equal on a new record.
            var now = DateTime.UtcNow;
            var record = new FileRecord
            {
                sid = key,
                originalFilename = filename,
                contentType = contentType,
                size = size,
                owners = owners,
                createdDate = now,
                modifiedDate = now
            };

            collection.InsertOne(record);
        }
        public void UpdateFileOwners(string sid, List<Owner> newOwners)
        {
            var collection = _database.GetCollection<FileRecord>("files");
            // Matches on sid rather than Id; if several records share a sid, UpdateOne changes
            // only the first match.
            var filter = Builders<FileRecord>.Filter.Eq(f => f.sid, sid);
           
            var update = Builders<FileRecord>.Update
                .SetOnInsert(f => f.sid, sid)  // ensure sid set if upserting
                .SetOnInsert(f => f.createdDate, DateTime.UtcNow)  // set createdDate only on insert

                .Set(f => f.owners, newOwners) // always update owners
                .Set(f => f.modifiedDate, DateTime.UtcNow); // always update modifiedDate

            // With IsUpsert, a missing sid creates a document with only _id, sid, createdDate,
            // owners and modifiedDate; filename, contentType and size stay unset.
            collection.UpdateOne(filter, update, new UpdateOptions { IsUpsert = true });
        }
    }
}
