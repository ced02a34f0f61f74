/*
 * Keeps one LiteDB database per process in static fields and offers typed reads, writes and
 * deletes on its named collections. LoadDatabaseFile must run first: it builds the connection
 * string, opens the database and runs the migrations. The other members, apart from the fallback
 * at the top of Save, assume the connection already exists. Every read and write goes through one
 * shared static lock, so callers on different threads are serialised. The save paths end with a
 * checkpoint that folds LiteDB's log into the data file.
 */
using static Acars.Configuration;
using AcarsLib.Interfaces;
using AcarsLib.Models;
using LiteDB;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Acars.Database
{
    public class DatabaseInterface : IDatabaseInterface
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance and thread shares this one lock; C# locks are re-entrant,
        /// which lets LoadAsList call GetCollection while already holding it.
        /// </summary>
        private static readonly object Lock = new();
        /// <summary>
        /// Shared by all instances and null until LoadDatabaseFile opens it; reading members throw
        /// NullReferenceException while it is still null.
        /// </summary>
        private static LiteDatabase _connection;
        private static string ConnectionString;

        public DatabaseInterface(AppConfig appConfig)
        {
        }

        public void LoadDatabaseFile(string databaseFilePath)
        {
            Log.Debug("Loading database file: " + databaseFilePath);
            // Only the first path counts: once set, ConnectionString is kept, so loading a.db and
            // then b.db still opens a.db.
            if (string.IsNullOrEmpty(ConnectionString))
            {
                ConnectionString = $"Filename={databaseFilePath};{Values.App.Database.ConnectionString}";
            }

            lock (Lock)
            {
                // A later call after a successful open returns here without reopening the file or
                // rerunning migrations.
                if (_connection != null)
                {
                    return;
                }

                try
                {
                    // The field is assigned before migrations run, so if migrations throw, a retry
                    // returns early at the null check instead of opening again.
                    _connection = new LiteDatabase(ConnectionString);
                    Migrations.RunMigrations(_connection);
                }
                catch (DirectoryNotFoundException ex)
                {
                    // DirectoryNotFoundException derives from IOException, so this handler has to
                    // stay ahead of the IOException one; each handler logs and rethrows the
                    // original exception.
                    Log.Error("Database directory not found: " + ex.Message +
                              ", delete your settings.xml and restart");
                    throw;
                }
                catch (IOException ex)
                {
                    Log.Error("Error loading database file: " + ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error("Error loading database: " + ex.Message + ", filepath: " + databaseFilePath);
                    throw;
                }
            }
        }

        /// <summary>
        /// The lock covers only fetching the collection handle; queries run on the returned
        /// collection happen after the lock is released.
        /// </summary>
        public ILiteCollection<T> GetCollection<T>(string tableName) where T : Model
        {
            lock (Lock)
            {
                return _connection.GetCollection<T>(tableName);
            }
        }

        /// <summary>
        /// Reads the collection untyped as BsonDocuments and appends each document's JSON in
        /// FindAll order with no separator; a collection with no documents gives an empty string.
        /// </summary>
        public string GetCollectionsAsString(string tableName)
        {
            lock (Lock)
            {
                var collection = _connection.GetCollection(tableName);
                var collectionString = "";
                foreach (var doc in collection.FindAll())
                {
                    collectionString += JsonSerializer.Serialize(doc);
                }

                return collectionString;
            }
        }


        /// <summary>
        /// Returns the document whose _id equals id, or default(T) when none matches; unlike the
        /// other members, T is not limited to Model here.
        /// </summary>
        public T Get<T>(string tableName, int id)
        {
            lock (Lock)
            {
                return _connection.GetCollection<T>(tableName).FindById(id);
            }
        }

        /// <summary>
        ///     Load Collection to list from given Database
        /// </summary>
        /// <param name="tableName"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public List<T> LoadAsList<T>(string tableName) where T : Model
        {
            // Enumerated inside the lock: LiteDB builds a type's mapper on first use, and a save
            // on another thread must not see it half built.
            lock (Lock)
            {
                // GetCollection takes the same lock again; because Monitor locks are re-entrant,
                // this nested call does not block.
                var databaseItems = GetCollection<T>(tableName).FindAll();
                return databaseItems == null ? new List<T>() : databaseItems.ToList();
            }
        }

        /// <summary>
        /// Looks up the id first and then inserts or updates it, so two saves with the same id
        /// leave one stored object holding the second value.
        /// </summary>
        public void Save<T>(string tableName, int id, T obj) where T : Model
        {
            if (_connection == null)
            {
                LoadDatabaseFile(ConnectionString);
            }

            lock (Lock)
            {
                var collection = _connection.GetCollection<T>(tableName);
                var item = collection.FindById(id);
                try
                {
                    if (item == null)
                    {
                        collection.Insert(id, obj);
                    }
                    else
                    {
                        collection.Update(id, obj);
                    }

                    // Runs only after a successful insert or update, flushing the write from the
                    // log into the data file before the lock is released.
                    _connection.Checkpoint();
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error(ex, "Invalid Operation saving");
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces the whole table: it is dropped and the list is reinserted, so entries absent
        /// from the list are gone afterwards and an empty list leaves the table empty.
        /// </summary>
        public void SaveCollection<T>(string tableName, List<T> collection) where T : Model
        {
            lock (Lock)
            {
                _connection.DropCollection(tableName);
                var databaseCollection = GetCollection<T>(tableName);
                foreach (var item in collection)
                {
                    databaseCollection.Insert(item);
                }

                _connection.Checkpoint();
            }
        }

        /// <summary>
        ///     Delete Collection to the given Database
        /// </summary>
        /// <param name="tableName">Table in the Database</param>
        /// <param name="id">Int Id</param>
        public void Delete<T>(string tableName, int id) where T : Model
        {
            lock (Lock)
            {
                _connection.Checkpoint();
                // LiteDB's Delete returns false for an id that does not exist; that result is
                // discarded, so deleting a missing id is silent.
                GetCollection<T>(tableName).Delete(id);
            }
        }

        /// <summary>
        /// Query.All with Descending orders by _id from highest to lowest, so this returns the
        /// entry with the largest id, or null for an empty collection; no lock is taken here.
        /// </summary>
        public T GetFirstEntryFromCollection<T>(ILiteCollection<T> collection) where T : Model
        {
            return collection.FindOne(Query.All(Query.Descending));
        }
    }
}
