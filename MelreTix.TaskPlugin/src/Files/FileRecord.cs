/*
 * Defines the metadata document that Files stores in the MongoDB "files" collection: one record
 * per stored file, holding its size, content type, timestamps and a list of owners.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace MelreTix.TaskPlugin.Files
{
    public class FileRecord
    {
        public ObjectId Id { get; set; }
        public string sid { get; set; }
        public string originalFilename { get; set; }
        public string contentType { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Starts empty, but InsertFileRecord overwrites it with whatever list the caller passes.
        /// </summary>
        public List<Owner> owners { get; set; } = new List<Owner>();
        public DateTime createdDate { get; set; }
        public DateTime modifiedDate { get; set; }
    }

    public class Owner
    {
        public string ownerType { get; set; }
        public string ownerSid { get; set; }
    }
}
