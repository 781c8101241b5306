/*
 * Stores historical metadata for recordings and records in seven SQLite tables, on top of the
 * table handling inherited from SQLiteHandler. The creation and check overrides first run the base
 * steps and then add these tables; the check path creates only the ones it cannot find in
 * sqlite_master. Each setter writes its entries as a delete followed by an insert for the same
 * key, so calling it again replaces values key by key. Device properties are the exception: they
 * are wiped for the storage ID before being inserted. Getters read rows filtered by one ID and
 * rebuild property objects or dictionaries, and Reset methods delete every row of an ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;

namespace TwinCAT.Analytics.StorageProvider.StorageManager
{
    /// <summary>
    /// the sql store manager
    /// </summary>
    public class SQLiteStoreManager : SQLiteHandler, IBaseStoreManager
    {
        /// <summary>
        /// Holds both recording-level attributes (SymbolName null) and per-symbol attributes,
        /// including each symbol's display name under the reserved Key "DisplayName".
        /// </summary>
        protected const string TableRecordingAttributes = "tbl_RecordingAttributes";
        /// <summary>
        /// Like the attributes table, recording-level labels carry a null SymbolName and per-symbol
        /// labels carry the symbol's name.
        /// </summary>
        protected const string TableRecordingLabels = "tbl_RecordingLabels";
        /// <summary>
        /// The record tables, and the logger and stream tables below, have no symbol column and are
        /// keyed by RecordID alone plus Key or Label.
        /// </summary>
        protected const string TableRecordAttributes = "tbl_RecordAttributes";
        protected const string TableRecordLabels = "tbl_RecordLabels";
        protected const string TableRecordLoggerProperties = "tbl_RecordLoggerProperties";
        protected const string TableRecordStreamProperties = "tbl_RecordStreamProperties";
        /// <summary>
        /// Keyed by StorageID rather than a recording or record ID; the
        /// *DevicePropertiesOfRecording methods take that storage ID.
        /// </summary>
        protected const string TableStorageDeviceProperties = "tbl_Storage_DeviceProps";

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteStoreManager"/> class.
        /// </summary>
        /// <param name="storename">The storename.</param>
        /// <param name="dBPath">The d b path.</param>
        public SQLiteStoreManager(string storename, string dBPath) : base(storename, dBPath)
        {

        }

        /// <summary>
        /// Runs the base table creation first and then adds all seven property tables. The order is
        /// base tables, then historical ones.
        /// </summary>
        protected override void CreateInitialTables()
        {
            base.CreateInitialTables();

            this.CreateHistoricalPropertyTables();
        }

        /// <summary>
        /// Uses the same order as creation: the base check runs first, then any missing property
        /// table is created.
        /// </summary>
        protected override void CheckTables()
        {
            base.CheckTables();

            this.CheckHistoricalPropertyTables();
        }

        /// <summary>
        /// Called only from CreateInitialTables. The check path calls the single-table creators one
        /// by one instead.
        /// </summary>
        private void CreateHistoricalPropertyTables()
        {
            this.CreateRecordingAttributesTable();
            this.CreateRecordingLabelsTable();
            this.CreateRecordAttributesTable();
            this.CreateRecordLabelsTable();
            this.CreateRecordLoggerPropertiesTable();
            this.CreateRecordStreamPropertiesTable();
            this.CreateStorageDevicePropertiesTable();
        }

        /// <summary>
        /// SymbolName is part of the composite key, so one Key can hold a value at recording level
        /// and another value for each symbol of the same recording.
        /// </summary>
        private void CreateRecordingAttributesTable()
        {
            this.CreateTable(TableRecordingAttributes, new string[]
                {
                    "RecordingID INTEGER NOT NULL",
                    "Key TEXT NOT NULL",
                    "Value TEXT",
                    "SymbolName TEXT",
                    "PRIMARY KEY (RecordingID, Key, SymbolName)"
                });
        }

        /// <summary>
        /// Same layout as the attributes table without a value column; a label is either present or
        /// absent for a recording or one of its symbols.
        /// </summary>
        private void CreateRecordingLabelsTable()
        {
            this.CreateTable(TableRecordingLabels, new string[]
                {
                    "RecordingID INTEGER NOT NULL",
                    "Label TEXT NOT NULL",
                    "SymbolName TEXT",
                    "PRIMARY KEY (RecordingID, Label, SymbolName)"
                });
        }

        /// <summary>
        /// Record attributes have no symbol dimension, so the key (RecordID, Key) allows one value
        /// per key per record.
        /// </summary>
        private void CreateRecordAttributesTable()
        {
            this.CreateTable(TableRecordAttributes, new string[]
                {
                    "RecordID INTEGER NOT NULL",
                    "Key TEXT NOT NULL",
                    "Value TEXT",
                    "PRIMARY KEY (RecordID, Key)"
                });
        }

        /// <summary>
        /// One row per distinct label of a record; the label itself is part of the key.
        /// </summary>
        private void CreateRecordLabelsTable()
        {
            this.CreateTable(TableRecordLabels, new string[]
                {
                    "RecordID INTEGER NOT NULL",
                    "Label TEXT NOT NULL",
                    "PRIMARY KEY (RecordID, Label)"
                });
        }

        /// <summary>
        /// Generic key/value store for logger properties of a record, written and read as a string
        /// dictionary.
        /// </summary>
        private void CreateRecordLoggerPropertiesTable()
        {
            this.CreateTable(TableRecordLoggerProperties, new string[]
                {
                    "RecordID INTEGER NOT NULL",
                    "Key TEXT NOT NULL",
                    "Value TEXT",
                    "PRIMARY KEY (RecordID, Key)"
                });
        }

        /// <summary>
        /// Same shape as the logger table, kept separate so logger and stream properties with equal
        /// keys do not overwrite each other.
        /// </summary>
        private void CreateRecordStreamPropertiesTable()
        {
            this.CreateTable(TableRecordStreamProperties, new string[]
                {
                    "RecordID INTEGER NOT NULL",
                    "Key TEXT NOT NULL",
                    "Value TEXT",
                    "PRIMARY KEY (RecordID, Key)"
                });
        }

        /// <summary>
        /// Key/value pairs per storage ID; SetDevicePropertiesOfRecording empties it for that ID
        /// before each write.
        /// </summary>
        private void CreateStorageDevicePropertiesTable()
        {
            this.CreateTable(TableStorageDeviceProperties, new string[]
                {
                    "StorageID INTEGER NOT NULL",
                    "Key TEXT NOT NULL",
                    "Value TEXT",
                    "PRIMARY KEY (StorageID, Key)"
                });
        }

        /// <summary>
        /// Each block asks sqlite_master for a table with exactly that name. An empty result means
        /// the table is missing, and only that table is created, so existing tables and their rows
        /// stay untouched. The table name goes into the SQL text from the class constants.
        /// </summary>
        private void CheckHistoricalPropertyTables()
        {
            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordingAttributes}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordingAttributesTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordingLabels}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordingLabelsTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordAttributes}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordAttributesTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordLabels}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordLabelsTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordLoggerProperties}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordLoggerPropertiesTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableRecordStreamProperties}'", new string[]
                {
                    "name"
                }, ParseString).Any())
            {
                this.CreateRecordStreamPropertiesTable();
            }

            if (!this.SelectAllRows_SQLCmd($"SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{TableStorageDeviceProperties}'", new string[]
            {
                "name"
            }, ParseString).Any())
            {
                this.CreateStorageDevicePropertiesTable();
            }
        }

        /// <summary>
        /// updates the runtime metadata
        /// </summary>
        /// <param name="recordingID">Id of the recording.</param>
        /// <param name="recordID">Id of the record.</param>
        /// <param name="systemIDAlias">The system i d alias.</param>
        /// <param name="locationInfo">The location info.</param>
        public virtual void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            //No is not managed at runtime here.
        }

        /// <summary>
        /// sets the historical properties of the recording
        /// </summary>
        /// <param name="recordingID">Id of the recording.</param>
        /// <param name="recordingProperties">The recording properties.</param>
        /// <param name="symbolProperties">The symbol properties.</param>
        public void SetHistoricalPropertiesOfRecording(long recordingID, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties)
        {
            // The null-conditional check skips the block when either recordingProperties or its
            // Attributes list is null; an empty list leaves everything as stored.
            if (recordingProperties?.Attributes != null)
            {
                foreach (var attribute in recordingProperties.Attributes)
                {
                    // Given the same recording ID, key and null SymbolName as the following
                    // insert, so the pair works as a replace for one recording-level attribute.
                    // Keys not in the input keep their stored rows.
                    this.Delete(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordingID", supportedTypes._long, recordingID),
                        ("Key", supportedTypes._string, attribute.Key),
                        ("SymbolName", supportedTypes._string, null)
                    });

                    this.Insert(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordingID", supportedTypes._long, recordingID),
                        ("Key", supportedTypes._string, attribute.Key),
                        ("Value", supportedTypes._string, attribute.Value),
                        ("SymbolName", supportedTypes._string, null)
                    });
                }
            }

            // Recording-level labels use the same delete-then-insert pattern with a null
            // SymbolName, so passing an existing label again does not add a second one.
            if (recordingProperties?.Labels != null)
            {
                foreach (var label in recordingProperties.Labels)
                {
                    this.Delete(TableRecordingLabels, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordingID", supportedTypes._long, recordingID),
                        ("Label", supportedTypes._string, label),
                        ("SymbolName", supportedTypes._string, null)
                    });

                    this.Insert(TableRecordingLabels, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordingID", supportedTypes._long, recordingID),
                        ("Label", supportedTypes._string, label),
                        ("SymbolName", supportedTypes._string, null)
                    });
                }
            }

            // Per-symbol entries go into the same two recording tables, distinguished by a
            // non-null SymbolName.
            if (symbolProperties != null)
            {
                foreach (var symbolProperty in symbolProperties)
                {
                    // The symbol's DisplayName row is always deleted but only re-inserted when
                    // non-empty. For example, a symbol "A" with DisplayName "" clears the
                    // previously stored display name for A and stores nothing new.
                    this.Delete(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordingID", supportedTypes._long, recordingID),
                        ("Key", supportedTypes._string, "DisplayName"),
                        ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                    });

                    if (!string.IsNullOrEmpty(symbolProperty.DisplayName))
                    {
                        this.Insert(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                        {
                            ("RecordingID", supportedTypes._long, recordingID),
                            ("Key", supportedTypes._string, "DisplayName"),
                            ("Value", supportedTypes._string, symbolProperty.DisplayName),
                            ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                        });
                    }

                    // A null Attributes list on a symbol skips only that symbol's attributes; its
                    // labels below are still processed.
                    if (symbolProperty.Attributes != null)
                    {
                        foreach (var attribute in symbolProperty.Attributes)
                        {
                            this.Delete(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                            {
                                ("RecordingID", supportedTypes._long, recordingID),
                                ("Key", supportedTypes._string, attribute.Key),
                                ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                            });

                            // Stored under the symbol's name so
                            // GetHistoricalSymbolPropertiesOfRecording can group it back to this
                            // symbol.
                            this.Insert(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                            {
                                ("RecordingID", supportedTypes._long, recordingID),
                                ("Key", supportedTypes._string, attribute.Key),
                                ("Value", supportedTypes._string, attribute.Value),
                                ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                            });
                        }
                    }

                    if (symbolProperty.Labels != null)
                    {
                        foreach (var label in symbolProperty.Labels)
                        {
                            this.Delete(TableRecordingLabels, new List<(string columnName, supportedTypes valueType, object value)>
                            {
                                ("RecordingID", supportedTypes._long, recordingID),
                                ("Label", supportedTypes._string, label),
                                ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                            });

                            // Symbol labels land in the recording labels table with the symbol's
                            // name filled in; GetHistoricalPropertiesOfRecording skips them
                            // because SymbolName is not empty.
                            this.Insert(TableRecordingLabels, new List<(string columnName, supportedTypes valueType, object value)>
                            {
                                ("RecordingID", supportedTypes._long, recordingID),
                                ("Label", supportedTypes._string, label),
                                ("SymbolName", supportedTypes._string, symbolProperty.SymbolName)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the historical properties of the recording.
        /// </summary>
        /// <param name="recordingID">Id of the recording.</param>
        public void ResetHistoricalPropertiesOfRecording(long recordingID)
        {
            // Filters on RecordingID only, so recording-level and every symbol-level attribute,
            // display names included, are removed. To replace a whole property set rather than
            // merge keys, call this before SetHistoricalPropertiesOfRecording.
            this.Delete(TableRecordingAttributes, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordingID", supportedTypes._long, recordingID)
            });

            this.Delete(TableRecordingLabels, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordingID", supportedTypes._long, recordingID)
            });
        }

        /// <summary>
        /// sets the historical properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <param name="recordProperties">The record properties.</param>
        public void SetHistoricalPropertiesOfRecord(long recordID, TcIoTAlySP_PropertyObject recordProperties)
        {
            // Record-level counterpart of the recording setter: a null object or list is skipped,
            // and each attribute replaces any stored row with the same key.
            if (recordProperties?.Attributes != null)
            {
                foreach (var attribute in recordProperties.Attributes)
                {
                    this.Delete(TableRecordAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordID", supportedTypes._long, recordID),
                        ("Key", supportedTypes._string, attribute.Key)
                    });

                    this.Insert(TableRecordAttributes, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordID", supportedTypes._long, recordID),
                        ("Key", supportedTypes._string, attribute.Key),
                        ("Value", supportedTypes._string, attribute.Value)
                    });
                }
            }

            if (recordProperties?.Labels != null)
            {
                foreach (var label in recordProperties.Labels)
                {
                    // Deleting before inserting keeps a label that is passed again from producing
                    // a second row.
                    this.Delete(TableRecordLabels, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordID", supportedTypes._long, recordID),
                        ("Label", supportedTypes._string, label)
                    });

                    this.Insert(TableRecordLabels, new List<(string columnName, supportedTypes valueType, object value)>
                    {
                        ("RecordID", supportedTypes._long, recordID),
                        ("Label", supportedTypes._string, label)
                    });
                }
            }
        }

        /// <summary>
        /// Resets the historical properties of the record.
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        public void ResetHistoricalPropertiesOfRecord(long recordID)
        {
            // Clears all attributes and labels of the record; the logger and stream properties of
            // the same record are reset by their own methods.
            this.Delete(TableRecordAttributes, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordID", supportedTypes._long, recordID)
            });

            this.Delete(TableRecordLabels, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordID", supportedTypes._long, recordID)
            });
        }

        /// <summary>
        /// gets the historical properties of the recording
        /// </summary>
        /// <param name="recordingID">Id of the recording.</param>
        /// <returns></returns>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecording(long recordingID)
        {
            // The lists start empty, so a recording without stored rows yields an object with two
            // empty lists rather than nulls.
            var result = new TcIoTAlySP_PropertyObject
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            // Selects by RecordingID only; rows come back as column-name lookups, and the identity
            // mapper d => d keeps them in that form.
            foreach (var row in this.SelectAllRows_Condition(TableRecordingAttributes, new string[]
            {
                "Key",
                "Value",
                "SymbolName"
            }, d => d, null, false, ("RecordingID", supportedTypes._long, recordingID)))
            {
                // Only rows whose SymbolName is absent, null or empty count as recording-level.
                // Symbol rows, including "DisplayName" entries, are left for
                // GetHistoricalSymbolPropertiesOfRecording.
                if (!row.TryGetValue("SymbolName", out var symbolName) || symbolName == null || string.IsNullOrEmpty(symbolName.ToString()))
                {
                    result.Attributes.Add(new TcIoTAlySP_AttributeObject
                    {
                        Key = row["Key"]?.ToString(),
                        Value = row["Value"]?.ToString()
                    });
                }
            }

            foreach (var row in this.SelectAllRows_Condition(TableRecordingLabels, new string[]
            {
                "Label",
                "SymbolName"
            }, d => d, null, false, ("RecordingID", supportedTypes._long, recordingID)))
            {
                if (!row.TryGetValue("SymbolName", out var symbolName) || symbolName == null || string.IsNullOrEmpty(symbolName.ToString()))
                {
                    // Labels with a null value are skipped instead of being added as null.
                    if (row.TryGetValue("Label", out var value) && value != null)
                    {
                        result.Labels.Add(value.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// gets the historical symbol properties of the recording
        /// </summary>
        /// <param name="recordingID">Id of the recording.</param>
        public List<TcIoTAlySP_SymbolPropertyObject> GetHistoricalSymbolPropertiesOfRecording(long recordingID)
        {
            // Symbol names are grouped case-insensitively, so rows for "Axis1" and "axis1" end up
            // in one object whose SymbolName is the spelling seen first.
            var tempSymbolPropertiesDict = new Dictionary<string, TcIoTAlySP_SymbolPropertyObject>(StringComparer.OrdinalIgnoreCase);

            // Attribute rows are read first and label rows second; both passes share the
            // dictionary, so one object collects everything stored for a symbol.
            foreach (var row in this.SelectAllRows_Condition(TableRecordingAttributes, new string[]
            {
                "Key",
                "Value",
                "SymbolName"
            }, d => d, null, false, ("RecordingID", supportedTypes._long, recordingID)))
            {
                var symbolName = row["SymbolName"]?.ToString();
                // Recording-level rows (empty SymbolName) are ignored here;
                // GetHistoricalPropertiesOfRecording returns them.
                if (!string.IsNullOrEmpty(symbolName))
                {
                    if (!tempSymbolPropertiesDict.TryGetValue(symbolName, out var symbolProp))
                    {
                        symbolProp = new TcIoTAlySP_SymbolPropertyObject
                        {
                            SymbolName = symbolName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        tempSymbolPropertiesDict[symbolName] = symbolProp;
                    }

                    // The reserved key is compared case-sensitively. An exact "DisplayName" row
                    // fills DisplayName and is not repeated in Attributes; any other key,
                    // including "displayname", becomes a regular attribute.
                    if (row["Key"]?.ToString() == "DisplayName")
                    {
                        symbolProp.DisplayName = row["Value"]?.ToString();
                    }
                    else
                    {
                        symbolProp.Attributes.Add(new TcIoTAlySP_AttributeObject
                        {
                            Key = row["Key"]?.ToString(),
                            Value = row["Value"]?.ToString()
                        });
                    }
                }
            }

            foreach (var row in this.SelectAllRows_Condition(TableRecordingLabels, new string[]
            {
                "Label",
                "SymbolName"
            }, d => d, null, false, ("RecordingID", supportedTypes._long, recordingID)))
            {
                var symbolName = row["SymbolName"]?.ToString();
                if (!string.IsNullOrEmpty(symbolName))
                {
                    // A symbol that has labels but no attribute rows still gets its own object
                    // here, with an empty Attributes list and a null DisplayName.
                    if (!tempSymbolPropertiesDict.TryGetValue(symbolName, out var symbolProp))
                    {
                        symbolProp = new TcIoTAlySP_SymbolPropertyObject
                        {
                            SymbolName = symbolName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        tempSymbolPropertiesDict[symbolName] = symbolProp;
                    }

                    if (row.TryGetValue("Label", out var value) && value != null)
                    {
                        symbolProp.Labels.Add(value.ToString());
                    }
                }
            }

            // One object per distinct symbol name (case-insensitive); an empty list when the
            // recording has no symbol rows.
            return tempSymbolPropertiesDict.Values.ToList();
        }

        /// <summary>
        /// gets the historical properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <returns></returns>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecord(long recordID)
        {
            // Record tables have no symbol column, so every row for the ID is returned without
            // further filtering.
            var result = new TcIoTAlySP_PropertyObject
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            foreach (var row in this.SelectAllRows_Condition(TableRecordAttributes, new string[]
            {
                "Key",
                "Value"
            }, d => d, null, false, ("RecordID", supportedTypes._long, recordID)))
            {
                result.Attributes.Add(new TcIoTAlySP_AttributeObject
                {
                    Key = row["Key"]?.ToString(),
                    Value = row["Value"]?.ToString()
                });
            }

            foreach (var row in this.SelectAllRows_Condition(TableRecordLabels, new string[]
            {
                "Label"
            }, d => d, null, false, ("RecordID", supportedTypes._long, recordID)))
            {
                // As with recording labels, a null label value is skipped.
                if (row.TryGetValue("Label", out var value) && value != null)
                {
                    result.Labels.Add(value.ToString());
                }
            }

            return result;
        }


        /// <summary>
        /// sets the logger properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <param name="loggerProperties">The logger properties.</param>
        public void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties)
        {
            // A null dictionary is a no-op and leaves stored properties as they are. An empty
            // dictionary likewise changes nothing.
            if (loggerProperties == null) return;

            foreach (var kvp in loggerProperties)
            {
                // An entry with a null or empty key is skipped, because the Key column is NOT NULL
                // and such a key could not be read back by the getter.
                if (string.IsNullOrEmpty(kvp.Key))
                    continue;

                // Replaces only the keys present in the input; other stored logger keys remain
                // until ResetLoggerPropertiesOfRecord is called.
                this.Delete(TableRecordLoggerProperties, new List<(string columnName, supportedTypes valueType, object value)>
                {
                    ("RecordID", supportedTypes._long, recordID),
                    ("Key", supportedTypes._string, kvp.Key)
                });

                this.Insert(TableRecordLoggerProperties, new List<(string columnName, supportedTypes valueType, object value)>
                {
                    ("RecordID", supportedTypes._long, recordID),
                    ("Key", supportedTypes._string, kvp.Key),
                    ("Value", supportedTypes._string, kvp.Value)
                });
            }
        }

        /// <summary>
        /// gets the logger properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <returns></returns>
        public Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID)
        {
            // Uses the default case-sensitive string comparer, so keys differing only in case come
            // back as separate entries.
            var result = new Dictionary<string, string>();

            foreach (var row in this.SelectAllRows_Condition(TableRecordLoggerProperties, new string[]
            {
                "Key",
                "Value"
            }, d => d, null, false, ("RecordID", supportedTypes._long, recordID)))
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    // Assignment by indexer means a later row with the same key overwrites an
                    // earlier one instead of throwing. Rows with an empty key are dropped.
                    result[key] = row["Value"]?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the logger properties of the record.
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        public void ResetLoggerPropertiesOfRecord(long recordID)
        {
            // Removes every logger property of the record.
            this.Delete(TableRecordLoggerProperties, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordID", supportedTypes._long, recordID)
            });
        }

        /// <summary>
        /// sets the stream properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <param name="streamProperties">The stream properties.</param>
        public void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties)
        {
            // Same rules as the logger setter: a null input is a no-op, empty keys are skipped,
            // and each key is replaced individually.
            if (streamProperties == null) return;

            foreach (var kvp in streamProperties)
            {
                if (string.IsNullOrEmpty(kvp.Key))
                    continue;

                this.Delete(TableRecordStreamProperties, new List<(string columnName, supportedTypes valueType, object value)>
                {
                    ("RecordID", supportedTypes._long, recordID),
                    ("Key", supportedTypes._string, kvp.Key)
                });

                this.Insert(TableRecordStreamProperties, new List<(string columnName, supportedTypes valueType, object value)>
                {
                    ("RecordID", supportedTypes._long, recordID),
                    ("Key", supportedTypes._string, kvp.Key),
                    ("Value", supportedTypes._string, kvp.Value)
                });
            }
        }

        /// <summary>
        /// gets the stream properties of the record
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        /// <returns></returns>
        public Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID)
        {
            // Mirrors GetLoggerPropertiesOfRecord for the stream table: an empty dictionary when
            // nothing is stored, and the last row wins for a repeated key.
            var result = new Dictionary<string, string>();

            foreach (var row in this.SelectAllRows_Condition(TableRecordStreamProperties, new string[]
            {
                "Key",
                "Value"
            }, d => d, null, false, ("RecordID", supportedTypes._long, recordID)))
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    result[key] = row["Value"]?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the stream properties of the record.
        /// </summary>
        /// <param name="recordID">Id of the record.</param>
        public void ResetStreamPropertiesOfRecord(long recordID)
        {
            // Removes every stream property of the record.
            this.Delete(TableRecordStreamProperties, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("RecordID", supportedTypes._long, recordID)
            });
        }

        /// <summary>
        /// sets the device properties of the recording
        /// </summary>
        /// <param name="storageID">Id of the storage.</param>
        /// <param name="deviceProperties">The device properties.</param>
        public void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties)
        {
            // The wipe runs before the null check, so the stored set is always replaced as a
            // whole. For example, SetDevicePropertiesOfRecording(5, null) leaves storage ID 5 with
            // no device properties.
            this.ResetDevicePropertiesOfRecording(storageID); // Wipe old properties first.

            if (deviceProperties == null) return;

            foreach (var kvp in deviceProperties)
            {
                if (string.IsNullOrEmpty(kvp.Key))
                    continue;

                // No per-key delete is needed because the table was already cleared for this
                // storage ID, and a Dictionary cannot hold a key twice.
                this.Insert(TableStorageDeviceProperties, new List<(string columnName, supportedTypes valueType, object value)>
                {
                    ("StorageID", supportedTypes._long, storageID),
                    ("Key", supportedTypes._string, kvp.Key),
                    ("Value", supportedTypes._string, kvp.Value)
                });
            }
        }

        /// <summary>
        /// gets the device properties of the recording
        /// </summary>
        /// <param name="storageID">Id of the storage.</param>
        /// <returns></returns>
        public Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID)
        {
            // Reads by StorageID with the same rules as the other dictionary getters: empty keys
            // are dropped and the last row wins.
            var result = new Dictionary<string, string>();

            foreach (var row in this.SelectAllRows_Condition(TableStorageDeviceProperties, new string[]
            {
                "Key",
                "Value"
            }, d => d, null, false, ("StorageID", supportedTypes._long, storageID)))
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    result[key] = row["Value"]?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the device properties of the recording.
        /// </summary>
        /// <param name="storageID">Id of the storage.</param>
        public void ResetDevicePropertiesOfRecording(long storageID)
        {
            // Deletes all device property rows of the storage ID; SetDevicePropertiesOfRecording
            // also calls it before writing.
            this.Delete(TableStorageDeviceProperties, new List<(string columnName, supportedTypes valueType, object value)>
            {
                ("StorageID", supportedTypes._long, storageID)
            });
        }


    }
}
