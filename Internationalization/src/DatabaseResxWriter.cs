using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Writes resx data to a sql database
    /// </summary>
    public class DatabaseResxWriter : IResxWriter
    {
        /// <summary>
        /// Created in Open and used by every write method, so Open must be called first.
        /// </summary>
        private SqlConnection m_Connection;

        /// <summary>
        /// Ten rows go into each INSERT ... VALUES statement, and 500 such statements go into one
        /// command, so 5000 rows are sent per database round trip.
        /// </summary>
        private const int MaximumInsertsInBatch = 10;
        private const int MaximumBatchesInSqlCall = 500;
        public string ConnectionString { get; set; }
        public string Database { get; set; }


        /// <summary>
        /// Construction
        /// </summary>
        public DatabaseResxWriter()
            : this(string.Empty, string.Empty)
        {
        }


        /// <summary>
        /// Construction
        /// </summary>
        public DatabaseResxWriter(string connectionString, string database)
        {
            ConnectionString = connectionString;
            Database = database;
        }


        /// <summary>
        /// Connect to a database
        /// </summary>
        public void Open()
        {
            try
            {
                // Checked first, so a missing setting is reported before any connection attempt.
                CheckParameters();

                m_Connection = new SqlConnection(ConnectionString);
                m_Connection.Open();
                // The connection string's database is replaced by the name resolved from Database.
                m_Connection.ChangeDatabase(new ConfigureSQL().GetActualDatabaseName(Database));

            }
            catch (Exception ex)
            {
                // Wraps every failure, including the parameter checks above, so callers see a
                // single exception type.
                throw new ApplicationException("Error opening connection to database", ex);
            }
        }


        /// <summary>
        /// Write a resx data using a stored procedure
        /// </summary>
        /// <param name="resxData">A resx data object to write to a sql database</param>
        public void WriteResxData(ResxData resxData)
        {
            try
            {
                // Sends one row per call. The bulk path does not use this; it writes sets, keys
                // and strings with its own batched SQL.
                SqlCommand command = new SqlCommand("Internationalization.WriteLocalizedString", m_Connection)
                {
                    CommandType = System.Data.CommandType.StoredProcedure,
                    Parameters = {
                        new SqlParameter("@LanguageSpecifier", resxData.LanguageSpecifier),
                        new SqlParameter("@ResourceSetName", resxData.ResourceSetName),
                        new SqlParameter("@ResourceSetDescription", resxData.ResourceSetDescription),
                        new SqlParameter("@ResourceKeyName", resxData.ResourceKeyName),
                        new SqlParameter("@ResourceKeyComment", resxData.ResourceKeyComment),
                        new SqlParameter("@LocalizedValue", resxData.LocalizedValue) }
                };

                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error writing data item to database", ex);
            }
        }


        /// <summary>
        /// Write a collection of <see cref="ResxData"/> object to a database
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        public void WriteResxDataBulk(IEnumerable<ResxData> resxData)
        {
            IDictionary<string, long> resourceSetMetaData;
            IDictionary<string, long> resourceKeyMetaData;

            // Store as List to be consistent where we iterate multiple times (on sets etc.)
            List<ResxData> resxDataList = resxData.ToList();

            try
            {
                //Write resource set meta data first so we can get ids when we write resource keys
                resourceSetMetaData = WriteAndGetResourceSetMetaData(resxDataList);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error writing / retrieving ResourceSet meta data item", ex);
            }

            try
            {
                // Runs only after the resource sets have been written; it has no error handling of
                // its own, so a failure propagates to the catch below.
                resourceKeyMetaData = WriteAndGetResourceKeyMetaData(resxDataList);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error writing / retrieving ResourceKey meta data item", ex);
            }

            try
            {
                //Write the localized strings
                WriteLocalizedStrings(resxDataList, resourceSetMetaData, resourceKeyMetaData);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error writing localized strings", ex);
            }
        }


        /// <summary>
        /// Writes and returns all inserted primary keys for resource sets. Must be part of a bulk otherwise passing
        /// a datatable with 10k rows will hit sql server parameter cap in a stored procedure.
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "No user-supplied code gets here. properly encoding values.")]
        private IDictionary<string, long> WriteAndGetResourceSetMetaData(IEnumerable<ResxData> resxData)
        {
            // Case-insensitive to match the set names compared with uniqueNames below.
            Dictionary<string, long> resourceSetMetaData = new Dictionary<string, long>(StringComparer.InvariantCultureIgnoreCase);

            //Build a compound insert statement for efficient data inserts
            StringBuilder dataToInsert = new StringBuilder();

            // Ensure no duplicates when inserting ResourceSets (ensure we have unique name list)
            HashSet<string> uniqueNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            //Enumerate through the collection and write data
            foreach (ResxData resxDataEntry in resxData)
            {
                if (!uniqueNames.Contains(resxDataEntry.ResourceSetName))
                {
                    // A VALUES list takes at most 1000 rows, so every further 1000 names begin
                    // another INSERT in place of the previous row's comma.
                    if (uniqueNames.Count > 0 && uniqueNames.Count % 1000 == 0)
                    {
                        dataToInsert.Length--;
                        dataToInsert.Append("\r\nINSERT INTO @ResourceSetSyncTable (Name) VALUES");
                    }
                    //Build the row
                    dataToInsert.Append("\r\n(" + SanitizeString(resxDataEntry.ResourceSetName) + "),");
                    uniqueNames.Add(resxDataEntry.ResourceSetName);
                }
            }

            // An empty import has no sets to write
            if (uniqueNames.Count == 0)
            {
                return resourceSetMetaData;
            }

            // Trim off the ending comma
            dataToInsert.Length--;

            // All set names are sent in a single command, with no 10/500 batching. Only names
            // not yet in ResourceSet are inserted, so rerunning the import keeps existing rows and
            // their descriptions.
            string commandText =
                string.Format(
                    @"
				DECLARE @ResourceSetSyncTable TABLE (Name NVARCHAR(255) NOT NULL PRIMARY KEY)

				INSERT INTO @ResourceSetSyncTable (Name) VALUES {0}

				INSERT INTO Internationalization.ResourceSet 
					(Name, Description)
				SELECT
					Name, 'Imported on ' + CONVERT(VARCHAR, GETUTCDATE(), 120) + ' UTC'
				FROM
					@ResourceSetSyncTable
				WHERE
					Name NOT IN (SELECT Name FROM Internationalization.ResourceSet)",
                    dataToInsert);

            using (SqlCommand insertCommand = new SqlCommand(commandText, m_Connection))
            {
                insertCommand.CommandType = System.Data.CommandType.Text;
                insertCommand.CommandTimeout = 3600;
                insertCommand.ExecuteNonQuery();
            }

            //Retrieve the resource set primary key values
            using (SqlCommand readCommand = new SqlCommand("SELECT Id, Name FROM Internationalization.ResourceSet", m_Connection))
            {
                readCommand.CommandType = System.Data.CommandType.Text;
                readCommand.CommandTimeout = 60;

                using (SqlDataReader metaDataReader = readCommand.ExecuteReader())
                {
                    while (metaDataReader.Read())
                    {
                        long primaryKey = metaDataReader.GetInt64(0);
                        string resourceSetName = metaDataReader.GetString(1);
                        // Add throws if the table holds names that differ only in case, because
                        // the dictionary ignores case.
                        resourceSetMetaData.Add(resourceSetName, primaryKey);
                    }
                }
            }

            return resourceSetMetaData;
        }


        /// <summary>
        /// Write and retrieve all inserted pirmary keys for resource keys. Must be part of a bulk otherwise passing
        /// a datatable with 10k rows will hit sql server parameter cap in a stored procedure.
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        private IDictionary<string, long> WriteAndGetResourceKeyMetaData(IEnumerable<ResxData> resxData)
        {
            // Case-sensitive on purpose, to match the case-sensitive collation of the key table
            // variable.
            Dictionary<string, long> resourceKeyMetaData = new Dictionary<string, long>();

            //Build a compound insert statement
            StringBuilder dataToInsert = new StringBuilder();

            // A collection of processed resource key names
            //NOTE: Do not use a case insensitive hashset here
            HashSet<string> uniqueKeys = new HashSet<string>();

            //The number of inserts that we have done in the current batch
            int insertsInBatch = 0;

            //The number of batch inserts that we have done in the current sql call
            int batchesInSqlCall = 0;

            //Enumerate through the collection and write data
            foreach (ResxData resxDataEntry in resxData)
            {
                if (!uniqueKeys.Contains(resxDataEntry.ResourceKeyName))
                {
                    //Start a new batch
                    if (insertsInBatch == (MaximumInsertsInBatch - 1))
                    {
                        //Build the row
                        dataToInsert.Append(",\r\n(" + SanitizeString(resxDataEntry.ResourceKeyName) + ") ");
                        uniqueKeys.Add(resxDataEntry.ResourceKeyName);

                        //Reseting the insert counter starts a new batch
                        insertsInBatch = 0;

                        //Check if we need to start a new Sql call
                        if (batchesInSqlCall == (MaximumBatchesInSqlCall - 1))
                        {
                            //Commit data from the current call
                            WriteResourceKeysToDatabase(dataToInsert);

                            batchesInSqlCall = 0;

                            //Create a new string builder...
                            dataToInsert = new StringBuilder();
                        }
                        else
                        {
                            batchesInSqlCall++;
                        }
                    }
                    else
                    {
                        if (insertsInBatch == 0)
                        {
                            // Each batch begins its own INSERT, because a single VALUES list is
                            // capped at 1000 rows.
                            dataToInsert.Append("\r\nINSERT INTO @ResourceKeySyncTable (Name) VALUES");
                        }
                        else
                        {
                            dataToInsert.Append(",");
                        }
                        dataToInsert.Append("\r\n(" + SanitizeString(resxDataEntry.ResourceKeyName) + ") ");
                        uniqueKeys.Add(resxDataEntry.ResourceKeyName);
                        insertsInBatch++;
                    }
                }
            }

            // Sends what is left after the loop. This check is false only when nothing is pending,
            // meaning the last send emptied the buffer or no keys were found.
            if (insertsInBatch > 0 || batchesInSqlCall > 0)
            {
                // Need to gen the final insert. This will happen if we have less than <MaximumInsertsInBatch> entries, or
                // at the end of processing, if we have partially full sql call out there
                WriteResourceKeysToDatabase(dataToInsert);
            }

            //Retrieve the resource key primary key values
            using (SqlCommand readCommand = new SqlCommand(
                        "SELECT Id, Name FROM Internationalization.ResourceKey", m_Connection))
            {
                readCommand.CommandType = System.Data.CommandType.Text;
                readCommand.CommandTimeout = 60;

                using (SqlDataReader metaDataReader = readCommand.ExecuteReader())
                {
                    while (metaDataReader.Read())
                    {
                        long primaryKey = metaDataReader.GetInt64(0);
                        string resourceKeyValue = metaDataReader.GetString(1);
                        resourceKeyMetaData.Add(resourceKeyValue, primaryKey);
                    }
                }
            }

            return resourceKeyMetaData;
        }


        /// <summary>
        /// Write unique Resource keys only with guaranteed uniqueness
        /// </summary>
        /// <param name="dataToInsert"></param>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        private void WriteResourceKeysToDatabase(StringBuilder dataToInsert)
        {
            string commandText = string.Format(
                @"
				DECLARE @ResourceKeySyncTable TABLE (Name NVARCHAR(255) COLLATE SQL_Latin1_General_CP1_CS_AS NOT NULL PRIMARY KEY)

				{0}

				INSERT INTO Internationalization.ResourceKey 
					(Name)
				SELECT 
					Name 
				FROM
					@ResourceKeySyncTable
				WHERE
					Name NOT IN (SELECT Name FROM Internationalization.ResourceKey)",
                dataToInsert);

            using (SqlCommand insertCommand = new SqlCommand(commandText, m_Connection))
            {
                insertCommand.CommandType = System.Data.CommandType.Text;
                // Each command carries at most 5000 keys, so a shorter timeout is used than for
                // the other bulk statements.
                insertCommand.CommandTimeout = 300;
                insertCommand.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Writes the actual localized strings to database (e.g.)
        /// </summary>
        /// <param name="resxData">Resx file data object</param>
        /// <param name="resourceSetMetaData">resource set metadata</param>
        /// <param name="resourceKeyMetaData">resource key metadata</param>
        private void WriteLocalizedStrings(IEnumerable<ResxData> resxData, IDictionary<string, long> resourceSetMetaData, IDictionary<string, long> resourceKeyMetaData)
        {
            //Build a compound insert statement
            StringBuilder dataToInsert = new StringBuilder();

            //The number of inserts that we have done in the current batch
            int insertsInBatch = 0;

            //The number of batch inserts that we have done in the current sql call
            int batchesInSqlCall = 0;

            //Enumerate through the collection and write data
            foreach (ResxData resxDataEntry in resxData)
            {
                // -1 marks a missing id, because the ids read from the database are used as found.
                long resourceSetId = resourceSetMetaData.ContainsKey(resxDataEntry.ResourceSetName) ? resourceSetMetaData[resxDataEntry.ResourceSetName] : -1;

                long resourceKeyId = resourceKeyMetaData.ContainsKey(resxDataEntry.ResourceKeyName) ? resourceKeyMetaData[resxDataEntry.ResourceKeyName] : -1;

                // Every entry must map to a set and a key written in the earlier steps; one that
                // does not stops the import.
                if (resourceSetId == -1 || resourceKeyId == -1)
                {
                    throw new ApplicationException("Could not find resource name '" + resxDataEntry.ResourceSetName + "' and/or resource key '" +
                                                   resxDataEntry.ResourceKeyName + "'.");
                }

                //Start a new batch
                if (insertsInBatch == (MaximumInsertsInBatch - 1))
                {
                    //Build the row
                    dataToInsert.Append(string.Format(",\r\n({0},{1},{2},{3})", resourceSetId, resourceKeyId, SanitizeString(resxDataEntry.LanguageSpecifier), SanitizeString(resxDataEntry.LocalizedValue)));

                    //Reseting the insert counter starts a new batch
                    insertsInBatch = 0;

                    //Check if we need to start a new Sql call
                    if (batchesInSqlCall == (MaximumBatchesInSqlCall - 1))
                    {
                        //Commit data from the current call
                        WriteLocalizedStringsToDatabase(dataToInsert);

                        batchesInSqlCall = 0;

                        //Create a new string builder...
                        dataToInsert = new StringBuilder();
                    }
                    else
                    {
                        batchesInSqlCall++;
                    }
                }
                else
                {
                    if (insertsInBatch == 0)
                    {
                        // Entries are not deduplicated here. Two entries with the same set, key
                        // and language in one command match the same target row in MERGE, and SQL
                        // Server rejects that.
                        dataToInsert.Append("\r\nINSERT INTO @LocalizedStringSyncTable (ResourceSetId, ResourceKeyId, LanguageSpecifier, Value) VALUES");
                    }
                    else
                    {
                        dataToInsert.Append(",");
                    }

                    //Build the row
                    dataToInsert.Append(string.Format("\r\n({0},{1},{2},{3})", resourceSetId, resourceKeyId, SanitizeString(resxDataEntry.LanguageSpecifier), SanitizeString(resxDataEntry.LocalizedValue)));

                    insertsInBatch++;
                }
            }

            // Sends any rows left over from a partly filled batch or command.
            if (insertsInBatch > 0 || batchesInSqlCall > 0)
            {
                //Commit data
                WriteLocalizedStringsToDatabase(dataToInsert);
            }
        }


        /// <summary>
        /// Write LocalizedString data to database
        /// </summary>
        /// <param name="dataToInsert"></param>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        private void WriteLocalizedStringsToDatabase(StringBuilder dataToInsert)
        {
            string commandText = string.Format(
                @"
				DECLARE @LocalizedStringSyncTable TABLE (
					ResourceSetId BIGINT NOT NULL, 
					ResourceKeyId BIGINT NOT NULL, 
					LanguageSpecifier NVARCHAR(50) NOT NULL,
					[Value] NVARCHAR(MAX) NOT NULL)

				{0}

				MERGE INTO 
					[Internationalization].[LocalizedString] Target
				USING
					@LocalizedStringSyncTable AS Source
					ON Target.ResourceSetId = Source.ResourceSetId
				    AND Target.ResourceKeyId = Source.ResourceKeyId
					AND Target.LanguageSpecifier = Source.LanguageSpecifier
				WHEN MATCHED THEN
					UPDATE SET Target.[Value] = Source.[Value]
				WHEN NOT MATCHED THEN
					INSERT (LanguageSpecifier, ResourceSetId, ResourceKeyId, Value)
					VALUES (Source.LanguageSpecifier, Source.ResourceSetId, Source.ResourceKeyId, Source.[Value]);",
                dataToInsert);

            using (SqlCommand insertCommand = new SqlCommand(commandText, m_Connection))
            {
                insertCommand.CommandType = System.Data.CommandType.Text;
                insertCommand.CommandTimeout = 3600;

                insertCommand.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Turns a value into an N'' Unicode literal with quotes doubled, or into the NULL keyword.
        /// A null LocalizedValue would fail the NOT NULL column.
        /// </summary>
        private static string SanitizeString(string value)
        {
            return (value != null) ? "N'" + value.Replace("'", "''") + "'" : "NULL";
        }


        /// <summary>
        /// Disconnect from the database
        /// </summary>
        public void Close()
        {
            // Null when Open failed before the connection was created.
            if (m_Connection != null)
            {
                m_Connection.Close();
            }
        }


        private void CheckParameters()
        {
            //Check that the connection string is not empty
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new ApplicationException("Connection string must be supplied");
            }

            //Check that the database has been set
            if (string.IsNullOrEmpty(Database))
            {
                throw new ApplicationException("Database must be supplied");
            }
        }
    }
}
