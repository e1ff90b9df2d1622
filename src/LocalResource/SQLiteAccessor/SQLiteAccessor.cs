/*
 * Stores and manages the hub's local data in one SQLite file whose folder and file name come from
 * an ISQLiteAccessorInitializer. Initialize must run first, because it is the only method that
 * opens the file in create mode; every other method opens it read-write or read-only and so needs
 * the file to exist. Each public method opens its own private-cache connection, builds SQL text
 * from ResourceList titles passed through QuoteIdentifier, binds values as named parameters, and
 * closes the connection before returning. Schema changes go through GetColumnsInfo and a
 * copy-drop-recreate rebuild, and JSON columns are edited in place with SQLite's json_set.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using System;
using System.Collections.Generic;
using System.Text;
using static BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor.SQLiteAccessor.ColumnList;

namespace BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor
{
    /// <summary>
    /// SQLite用ローカルリソースアクセッサ
    /// </summary>
    public class SQLiteAccessor : ILocalResourceAccessor
    {
        /// <summary>
        /// DBフォルダーパス
        /// </summary> 
        private readonly string _dbfolderPath;

        /// <summary>
        /// DBファイルパス
        /// </summary>
        private readonly string DBFilePath = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="initializer"></param>
        public SQLiteAccessor(ISQLiteAccessorInitializer initializer)
        {
            // The folder must exist before anything touches the file, so it is created here; the
            // file itself is only made later by Initialize.
            _dbfolderPath = initializer.GetFolderPath();
            PrepareFolder();
            // Only the path is combined here; no file is opened or created in the constructor.
            DBFilePath = Path.Combine(_dbfolderPath, initializer.GetDBFileName());
        }

        /// <summary>
        /// フォルダーの準備
        /// </summary>
        private void PrepareFolder()
        {
            // CreateDirectory also creates any missing parent folders, so a nested folder path
            // works in one call.
            if (!Directory.Exists(_dbfolderPath))
            {
                Directory.CreateDirectory(_dbfolderPath);
            }
        }

        /// <summary>
        /// 識別子のクォート
        /// </summary>
        private static string QuoteIdentifier(string? name)
        {
            // Wraps a table or column name in double quotes and doubles any inner double quote, so
            // my"col becomes "my""col" and stays one identifier; a null name is treated as empty.
            // Table and column names cannot be bound as parameters, which is why every name
            // spliced into SQL goes through this.
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 文字列リテラルのクォート
        /// </summary>
        private static string QuoteText(string text)
        {
            // Builds a single-quoted SQL literal with inner single quotes doubled, so it's becomes
            // 'it''s'; used for DEFAULT clauses, which cannot take bound parameters.
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// DBファイルの存在確認
        /// </summary>
        public bool IsDBExist()
        {
            // Only checks that the file exists; it says nothing about which tables are inside it.
            return File.Exists(DBFilePath);
        }


        /// <summary>
        /// データベース生成
        /// </summary>
        /// <param name="title"></param>
        /// <param name="primaryResourceLists"></param>
        ///  <param name="resourceLists"></param>
        /// <returns></returns>
        public async Task<bool> Initialize(string title, ResourceList primaryResourceLists, ResourceList resourceLists)
        {
            // A table without a primary key is refused; this guard also lets the data-column loop
            // below start every column with a separator, because the primary list always supplies
            // the first column.
            if (primaryResourceLists.Data.Count == 0)
            {
                return false;
            }

            // ReadWriteCreate makes the file on first use; this is the only place in the class
            // that may create it.
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
            };
            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();

                ResourceList.Resource resource;
                // CREATE
                StringBuilder sqlCommand = new();
                for (int i = 0; i < primaryResourceLists.Data.Count; i++)
                {
                    resource = primaryResourceLists.Data[i];
                    if (i != 0)
                    {
                        sqlCommand.Append(", ");
                    }
                    // Each column is written as its quoted name followed by the caller's DataType
                    // text verbatim, e.g. "Id" INTEGER.
                    sqlCommand.Append($"{QuoteIdentifier(resource.Title)} {resource.DataType}");

                    if (resource.Data is not null)
                    {
                        sqlCommand.Append(" DEFAULT ");
                        // String defaults become quoted literals; any other non-null value is
                        // inserted as its ToString text, so 5 gives DEFAULT 5 and "on" gives
                        // DEFAULT 'on'.
                        sqlCommand.Append(resource.Data.GetType() == typeof(string) ? QuoteText((string)resource.Data) : $"{resource.Data}");
                    }
                }

                // Data columns follow the key columns and carry no key or NOT NULL constraint.
                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    resource = resourceLists.Data[i];
                    sqlCommand.Append(" ,");
                    sqlCommand.Append($"{QuoteIdentifier(resource.Title)} {resource.DataType}");

                    if (resource.Data is not null)
                    {
                        sqlCommand.Append(" DEFAULT ");
                        sqlCommand.Append(resource.Data.GetType() == typeof(string) ? QuoteText((string)resource.Data) : $"{resource.Data}");
                    }
                }

                // Key column names are joined in list order to form a composite key, so primaries
                // Id and Slot give PRIMARY KEY( "Id", "Slot").
                StringBuilder primaryKeys = new();
                for (int i = 0; i < primaryResourceLists.Data.Count; i++)
                {
                    resource = primaryResourceLists.Data[i];
                    primaryKeys.Append(i == 0 ? " " + QuoteIdentifier(resource.Title) : ", " + QuoteIdentifier(resource.Title));
                }

                // Example: title Devices, primary Id INTEGER and data Name TEXT with default "x"
                // give CREATE TABLE IF NOT EXISTS "Devices"("Id" INTEGER ,"Name" TEXT DEFAULT 'x',
                // PRIMARY KEY( "Id")). Because of IF NOT EXISTS an existing table is left
                // untouched, which is why its real layout is checked afterwards.
                SqliteCommand createCommand = new()
                {
                    Connection = db,
                    CommandText = $"CREATE TABLE IF NOT EXISTS {QuoteIdentifier(title)}({sqlCommand}, PRIMARY KEY({primaryKeys}))"
                };

                // Any exception from executing the CREATE returns false; the finally still
                // disposes the command before the method returns.
                try
                {
                    await createCommand.ExecuteNonQueryAsync();
                }
                catch
                {
                    db.Close();
                    return false;
                }
                finally
                {
                    createCommand.Dispose();
                }

                SqliteCommand selectCommand = new()
                {
                    Connection = db,
                    CommandText = "SELECT name, pk FROM pragma_table_info(@TITLE)"
                };
                _ = selectCommand.Parameters.AddWithValue("@TITLE", title);
                SqliteDataReader query = await selectCommand.ExecuteReaderAsync();
                Dictionary<string, byte> selectResults = new();
                while (query.Read())
                {
                    // Maps each column name to its pk position; a table that does not exist yields
                    // no rows and an empty dictionary, which then fails the checks below.
                    selectResults.Add(query.GetString(0), query.GetByte(1));
                }
                selectCommand.Dispose();
                db.Close();
                List<string> dbList = new();

                // Every requested key column must exist and be part of the primary key.
                foreach (var item in primaryResourceLists.Data)
                {
                    if (!selectResults.ContainsKey(item.Title) || selectResults[item.Title] == 0)
                    {
                        return false;
                    }
                    dbList.Add(item.Title);
                }

                // Every requested data column must exist and must not be part of the primary key.
                foreach (var item in resourceLists.Data)
                {
                    if (!selectResults.ContainsKey(item.Title) || selectResults[item.Title] > 0)
                    {
                        return false;
                    }
                    dbList.Add(item.Title);
                }

                // Finally the table may hold no column beyond the two requested lists, so true
                // means the stored layout matches the request in names and key membership; types,
                // defaults and key order are not compared.
                foreach (var key in selectResults.Keys)
                {
                    if (!dbList.Contains(key))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Finish時の処理
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public async Task<bool> Finalize(string title)
        {
            // Does no work and always reports success; the title is not used.
            return await Task.Run(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// データ作成
        /// </summary>
        /// <param name="title"></param>
        /// <param name="resourceLists"></param>
        /// <returns></returns>
        public async Task<bool> CreateData(string title, ResourceList resourceLists)
        {
            // An empty column list is refused, since it would give an INSERT with empty column and
            // value lists.
            if (resourceLists.Data.Count == 0)
            {
                return false;
            }

            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
            };
            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();
                SqliteCommand createCommand = new()
                {
                    Connection = db
                };

                StringBuilder resourcePartOfSqlCommand = new();
                StringBuilder dataPartOfSqlCommand = new();
                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    resourcePartOfSqlCommand.Append(QuoteIdentifier(resourceLists.Data[i].Title));
                    // Placeholders are numbered by position, so columns A and B give INSERT INTO
                    // "T" ("A", "B") VALUES (@DATA0, @DATA1), and the loop below binds values in
                    // the same order.
                    dataPartOfSqlCommand.Append($"@DATA{i}");

                    if (i < resourceLists.Data.Count - 1)
                    {
                        resourcePartOfSqlCommand.Append(", ");
                        dataPartOfSqlCommand.Append(", ");
                    }
                }

                createCommand.CommandText = $"INSERT INTO {QuoteIdentifier(title)} ({resourcePartOfSqlCommand}) VALUES ({dataPartOfSqlCommand})";

                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    _ = createCommand.Parameters.AddWithValue($"@DATA{i}", resourceLists.Data[i].Data);
                }

                // Only execution errors, such as a primary key conflict, become false; an
                // exception from OpenAsync above, e.g. when the file does not exist in ReadWrite
                // mode, reaches the caller.
                try
                {
                    await createCommand.ExecuteNonQueryAsync();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    db.Close();
                    createCommand.Dispose();
                }
            }
        }

        /// <summary>
        /// データ更新
        /// </summary>
        /// <param name="title"></param>
        /// <param name="particular"></param>
        /// <param name="resourceLists"></param>
        /// <returns></returns>
        public async Task<bool> UpdateData(string title, ResourceList particular, ResourceList resourceLists)
        {
            // Both lists must be non-empty, so the statement always has a SET list and a WHERE
            // clause; an empty filter would otherwise update every row.
            if (resourceLists.Data.Count == 0 || particular.Data.Count == 0)
            {
                return false;
            }

            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
            };
            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();
                SqliteCommand updateCommand = new()
                {
                    Connection = db
                };

                StringBuilder resourcePartOfSqlCommand = new();
                StringBuilder particularPartOfSqlCommand = new();

                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    resourcePartOfSqlCommand.Append(i == 0 ? " SET " : ", ");
                    // SET values use @RESOURCE{i} and filters use @PARTICULAR{i}, so the same
                    // index in both lists never shares a parameter name.
                    resourcePartOfSqlCommand.Append($"{QuoteIdentifier(resourceLists.Data[i].Title)} = @RESOURCE{i}");

                }
                for (int i = 0; i < particular.Data.Count; i++)
                {
                    particularPartOfSqlCommand.Append(i == 0 ? " WHERE " : " AND ");
                    particularPartOfSqlCommand.Append($"{QuoteIdentifier(particular.Data[i].Title)} = @PARTICULAR{i}");
                }

                // Example: set Name, filter Id gives UPDATE "T" SET "Name" = @RESOURCE0 WHERE "Id"
                // = @PARTICULAR0; filters are joined with AND, so a row must match all of them.
                // True is returned even when no row matches, since the affected-row count is not
                // read.
                updateCommand.CommandText = $"UPDATE {QuoteIdentifier(title)}{resourcePartOfSqlCommand}{particularPartOfSqlCommand}";

                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    _ = updateCommand.Parameters.AddWithValue($"@RESOURCE{i}", resourceLists.Data[i].Data);
                }
                for (int i = 0; i < particular.Data.Count; i++)
                {
                    _ = updateCommand.Parameters.AddWithValue($"@PARTICULAR{i}", particular.Data[i].Data);
                }

                // An execution error returns false; the finally closes the connection and disposes
                // the command in both cases.
                try
                {
                    await updateCommand.ExecuteNonQueryAsync();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    db.Close();
                    updateCommand.Dispose();
                }
            }
        }

        /// <summary>
        /// データ読込
        /// </summary>
        /// <param name="title"></param>
        /// <param name="particular"></param>
        /// <returns></returns>
        public async Task<List<ResourceList>> ReadData(string title, ResourceList particular)
        {
            // Read-only mode means this method never creates the file and fails when it is
            // missing.
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
            };

            List<ResourceList> results = new();

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();

                SqliteCommand selectCommand = new()
                {
                    Connection = db
                };

                StringBuilder particularPartOfSqlCommand = new();

                // An empty filter list adds no WHERE, so every row of the table is returned.
                for (int i = 0; i < particular.Data.Count; i++)
                {
                    particularPartOfSqlCommand.Append(i == 0 ? " WHERE " : " AND ");
                    particularPartOfSqlCommand.Append($"{QuoteIdentifier(particular.Data[i].Title)} = @PARTICULAR{i}");
                }

                selectCommand.CommandText =
                    $"SELECT * FROM {QuoteIdentifier(title)}" + particularPartOfSqlCommand;

                for (int i = 0; i < particular.Data.Count; i++)
                {
                    _ = selectCommand.Parameters.AddWithValue($"@PARTICULAR{i}", particular.Data[i].Data);
                }

                SqliteDataReader query = await selectCommand.ExecuteReaderAsync();

                while (query.Read())
                {
                    ResourceList line = new();
                    // Each row becomes its own ResourceList with one Resource per column in table
                    // order; only Title (the column name) and Data are set, and SQL NULL arrives
                    // from GetValue as DBNull.Value rather than null.
                    for (int i = 0; i < query.FieldCount; i++)
                    {
                        line.Data.Add(
                            new ResourceList.Resource()
                            {
                                Title = query.GetName(i),
                                Data = query.GetValue(i),
                            }
                                      );
                    }

                    results.Add(line);
                }
                db.Close();
            }
            return results;
        }

        /// <summary>
        /// カラム名称取得
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public async Task<ResourceList> GetResourceTitle(string title)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
            };

            ResourceList resourceList = new();

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();

                SqliteCommand command = new()
                {
                    Connection = db,
                    CommandText = "SELECT name FROM pragma_table_info(@TITLE)"
                };
                _ = command.Parameters.AddWithValue("@TITLE", title);

                SqliteDataReader query = await command.ExecuteReaderAsync();
                while (query.Read())
                {
                    resourceList.Data.Add(new ResourceList.Resource()
                    {
                        Title = query.GetString(0),
                    });
                }
                command.Dispose();
                db.Close();
            }
            return resourceList;
        }

        /// <summary>
        /// テーブルのコラム情報取得
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public async Task<ColumnList> GetColumnsInfo(string title)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
            };

            ColumnList columnList = new();

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();

                SqliteCommand command = new()
                {
                    Connection = db,
                    CommandText = "SELECT * FROM pragma_table_info(@TITLE)"
                };
                _ = command.Parameters.AddWithValue("@TITLE", title);

                //reader オブジェクトを作成
                var query = await command.ExecuteReaderAsync();
                //読み込み終わるまで1行ずつ読み込みをおこなう
                while (query.Read())
                {
                    //テーブル情報の取得
                    // The declared type is kept as written, including any size suffix, and the
                    // switch below matches it exactly and case-sensitively, so a column declared
                    // INTEGER or int falls to the default arm.
                    string typeAffinity = (query.GetValue(2).ToString()) ?? string.Empty;
                    object? defaultValue = null;
                    if (query.IsDBNull(4) == true)
                    {
                        defaultValue = null;
                    }
                    else
                    {
                        // Column 4 holds the text of the default expression as written in the
                        // CREATE statement, so a text default comes back with its quotes, e.g.
                        // 'x'; UpdateResource appends this value back into SQL unchanged.
                        defaultValue = typeAffinity switch
                        {
                            "INT" => query.GetInt32(4),
                            "DOUBLE" => query.GetDouble(4),
                            "TEXT" => query.GetString(4),
                            "CHAR" => query.GetString(4),
                            "VARCHAR" => query.GetString(4),
                            "REAL" => query.GetDouble(4),
                            "FLOAT" => query.GetDouble(4),
                            _ => query.GetValue(4),
                        };
                    }
                    // notnull and primary_key are cast from the 64-bit integers SQLite returns;
                    // primary_key is 0 for non-key columns and the key position otherwise.
                    columnList.Data.Add(
                        new Column()
                        {
                            cid = query.GetValue(0),
                            title = (query.GetValue(1).ToString()) ?? string.Empty,
                            dataType = typeAffinity,
                            notnull = (long)query.GetValue(3),
                            default_value = defaultValue,
                            primary_key = (long)query.GetValue(5),
                        }
                    );
                }
                command.Dispose();
                db.Close();
            }
            return columnList;
        }

        /// <summary>
        /// 指定カラムの存在
        /// </summary>
        /// <param name="originalColumnList"></param>
        /// <param name="addColumnList"></param>
        /// <returns></returns>
        public static bool IsContainedColumn(ColumnList originalColumnList, ResourceList addColumnList)
        {
            // Returns true as soon as any title in the second list equals any column name
            // (case-sensitive equality), and false when either list is empty or nothing matches.
            for (int i = 0; i < originalColumnList.Data.Count; i++)
            {
                for (int j = 0; j < addColumnList.Data.Count; j++)
                {
                    if (originalColumnList.Data[i].title == addColumnList.Data[j].Title)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// リソース項目更新
        /// </summary>
        /// <param name="title"></param>
        /// <param name="DropResourceLists"></param>
        /// <param name="AddResourceListsPrimary"></param>
        /// <param name="AddResourceListData"></param>
        /// <returns></returns>
        public async Task<bool> UpdateResource(string title, ResourceList DropResourceLists, ResourceList AddResourceListsPrimary, ResourceList AddResourceListData)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
            };

            // The current layout is read before anything changes; this list is both the validity
            // check and, once dropped columns are removed, the template for the rebuilt table.
            var temporaryColumns = GetColumnsInfo(title).Result;

            // Refuses the change if any column to add already exists, or if drops were requested
            // and none of their names exists; because the check is any-match, a drop list mixing
            // existing and unknown names passes and the unknown ones are ignored.
            if (IsContainedColumn(temporaryColumns, AddResourceListsPrimary) ||
                IsContainedColumn(temporaryColumns, AddResourceListData) ||
                (IsContainedColumn(temporaryColumns, DropResourceLists) == false && DropResourceLists.Data.Count > 0))
            {
                return false;
            }

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();
                SqliteCommand command = new()
                {
                    Connection = db
                };
                // Removes each dropped column from the working list; i is decremented after a
                // removal so the element that slid into slot i is examined next. Example: columns
                // A, B, C dropping B removes index 1, i goes back to 0, and the next pass reads C
                // at index 1.
                for (int i = 0; i < temporaryColumns.Data.Count; i++)
                {
                    for (int j = 0; j < DropResourceLists.Data.Count; j++)
                    {
                        if (temporaryColumns.Data[i].title == DropResourceLists.Data[j].Title)
                        {
                            temporaryColumns.Data.Remove(temporaryColumns.Data[i]);
                            i--;
                            break;
                        }
                    }
                }

                StringBuilder TemporaryColumnNames = new();
                for (int i = 0; i < temporaryColumns.Data.Count; i++)
                {
                    // Comma-joined names of the kept columns; both copy steps use this list, so
                    // only these columns carry data across and added columns receive their
                    // defaults or NULL.
                    _ = TemporaryColumnNames.Append(i != 0 ? "," + QuoteIdentifier(temporaryColumns.Data[i].title) : QuoteIdentifier(temporaryColumns.Data[i].title));
                }

                StringBuilder CreateColumns = new();
                StringBuilder primaryColumns = new();

                for (int i = 0; i < temporaryColumns.Data.Count; i++)
                {
                    Column column = temporaryColumns.Data[i];
                    _ = CreateColumns.Append(i == 0 ? QuoteIdentifier(column.title) + " " + column.dataType : "," + QuoteIdentifier(column.title) + " " + column.dataType);

                    if (column.notnull == 1)
                    {
                        _ = CreateColumns.Append(" NOT NULL");
                    }
                    if (column.default_value is not null)
                    {
                        _ = CreateColumns.Append(" DEFAULT ");
                        // The type test is a case-insensitive substring check tried in order, so
                        // VARCHAR(20) takes the text branch through CHAR and BIGINT takes the
                        // integer branch.
                        if (column.dataType.ToString().Contains("INT", StringComparison.OrdinalIgnoreCase))
                        {
                            _ = CreateColumns.Append($"{column.default_value}");
                        }
                        else if (column.dataType.ToString().Contains("REAL", StringComparison.OrdinalIgnoreCase)
                              || column.dataType.ToString().Contains("DOUB", StringComparison.OrdinalIgnoreCase)
                              || column.dataType.ToString().Contains("FLOA", StringComparison.OrdinalIgnoreCase))
                        {
                            // The converted value is discarded; the call only has effect by
                            // throwing, which ends the method before any SQL runs, when the stored
                            // default does not convert to a number.
                            _ = Convert.ToDouble(column.default_value);
                            _ = CreateColumns.Append($"{column.default_value}");
                        }
                        else if (column.dataType.ToString().Contains("TEXT", StringComparison.OrdinalIgnoreCase)
                              || column.dataType.ToString().Contains("CHAR", StringComparison.OrdinalIgnoreCase)
                              || column.dataType.ToString().Contains("CLOB", StringComparison.OrdinalIgnoreCase))
                        {
                            // The default is appended as stored, which for text columns already
                            // includes its quotes, so QuoteText is not applied here.
                            _ = CreateColumns.Append($"{column.default_value}");
                        }
                        else if (column.dataType.ToString().Contains("BLOB", StringComparison.OrdinalIgnoreCase))
                        {
                            _ = CreateColumns.Append($"{column.default_value}");
                        }
                        else if (column.dataType.ToString().Contains("NULL", StringComparison.OrdinalIgnoreCase))
                        {
                            _ = CreateColumns.Append("NULL");
                        }
                        else
                        {
                            // NUMERIC や DATETIME などは既定値の式をそのまま使う
                            _ = CreateColumns.Append($"{column.default_value}");
                        }
                    }
                    // Existing key columns are gathered so both the temporary and the rebuilt
                    // table keep them in their primary key.
                    if (column.primary_key > 0)
                    {
                        _ = primaryColumns.Append(primaryColumns.Length != 0 ? "," + QuoteIdentifier(column.title) : QuoteIdentifier(column.title));
                    }
                }

                // RebuiltColumns receives a copy of the kept column definitions here, before the
                // key clause is appended to CreateColumns, so the final table does not get that
                // clause twice.
                StringBuilder RebuiltColumns = new();
                RebuiltColumns.Append(CreateColumns);

                if (primaryColumns.Length != 0)
                {
                    // CreateColumns now describes temp_table: the kept columns with their original
                    // key and none of the added columns.
                    _ = CreateColumns.Append($", PRIMARY KEY({primaryColumns})");
                }

                for (int i = 0; i < AddResourceListData.Data.Count; i++)
                {
                    ResourceList.Resource resource = AddResourceListData.Data[i];
                    // Added data columns go only into the final definition, after the kept
                    // columns, with defaults formatted as in Initialize.
                    _ = RebuiltColumns.Append($",{QuoteIdentifier(resource.Title)}  {resource.DataType}");

                    if (resource.Data is not null)
                    {
                        _ = RebuiltColumns.Append(" DEFAULT ");
                        _ = RebuiltColumns.Append(resource.Data.GetType() == typeof(string) ? QuoteText((string)resource.Data) : $"{resource.Data}");
                    }
                }

                for (int i = 0; i < AddResourceListsPrimary.Data.Count; i++)
                {
                    ResourceList.Resource resource = AddResourceListsPrimary.Data[i];
                    _ = RebuiltColumns.Append($",{QuoteIdentifier(resource.Title)} {resource.DataType}");

                    if (resource.Data is not null)
                    {
                        _ = RebuiltColumns.Append(" DEFAULT ");
                        _ = RebuiltColumns.Append(resource.Data.GetType() == typeof(string) ? QuoteText((string)resource.Data) : $"{resource.Data}");
                    }
                    // New key columns extend primaryColumns after the existing key columns, so
                    // existing key Id plus added key Slot gives PRIMARY KEY("Id","Slot").
                    _ = primaryColumns.Append(primaryColumns.Length != 0 ? "," + QuoteIdentifier(resource.Title) : QuoteIdentifier(resource.Title));
                }

                if (primaryColumns.Length != 0)
                {
                    _ = RebuiltColumns.Append($", PRIMARY KEY({primaryColumns})");
                }

                // The rebuild runs as one multi-statement command: copy the kept columns into
                // temp_table, drop the original, recreate it under the same name with kept plus
                // added columns, copy the rows back and drop temp_table; copied rows take defaults
                // or NULL in added columns. It runs in one transaction, so a failing step leaves
                // the original table as it was.
                command.CommandText = $"CREATE TABLE temp_table({CreateColumns}); " +
                                      $"INSERT INTO temp_table({TemporaryColumnNames}) SELECT {TemporaryColumnNames} FROM {QuoteIdentifier(title)}; " +
                                      $"DROP TABLE {QuoteIdentifier(title)}; " +
                                      $"CREATE TABLE {QuoteIdentifier(title)}({RebuiltColumns}); " +
                                      $"INSERT INTO {QuoteIdentifier(title)}({TemporaryColumnNames}) SELECT {TemporaryColumnNames} FROM temp_table; " +
                                      $"DROP TABLE temp_table; "
                                        ;

                using SqliteTransaction transaction = db.BeginTransaction();
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync();
                transaction.Commit();
                command.Dispose();
                db.Close();
            }

            // True means the command ran without throwing; a refused change has already returned
            // false above.
            return true;
        }

        /// <summary>
        /// JSONデータ更新
        /// </summary>
        /// <param name="title"></param>
        /// <param name="particular"></param>
        /// <param name="resourceLists"></param>
        /// <returns></returns>
        public async Task<bool> UpdateData(string title, ResourceList particular, JsonResourceList resourceLists)
        {
            // Edits single keys inside JSON held in text columns instead of replacing whole
            // values; each Resource names a column (Title), a key path (SubTitle) and a new value,
            // and becomes its own UPDATE statement, all run in one command.
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
            };

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();
                SqliteCommand updateCommand = new()
                {
                    Connection = db
                };

                StringBuilder particularPartOfSqlCommand = new();

                for (int i = 0; i < particular.Data.Count; i++)
                {
                    particularPartOfSqlCommand.Append(i == 0 ? " WHERE " : " AND ");
                    // The filter uses @PARTICULAR_DATA{i} and is reused in each statement's
                    // WHERE, so every statement edits the JSON of each matched row in that row;
                    // with no filter every row is updated.
                    particularPartOfSqlCommand.Append($"{QuoteIdentifier(particular.Data[i].Title)} = @PARTICULAR_DATA{i}");
                }
                StringBuilder sqlCommandBuilder = new();
                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    string path = string.Empty;
                    // Values whose text passes JsonParser.IsJson<JToken> are wrapped in json() so
                    // SQLite stores them as a nested JSON value instead of a quoted string.
                    if (resourceLists.Data[i].Data?.ToString() is not null && JsonParser.IsJson<JToken>(resourceLists.Data[i].Data?.ToString()))
                    {
                        path = $"{QuoteIdentifier(resourceLists.Data[i].Title)} = json_set({QuoteIdentifier(resourceLists.Data[i].Title)}, @RESOURCE_PATH{i}, json(@RESOURCE_DATA{i}))";
                    }
                    else if (resourceLists.Data[i].Data is bool)
                    {
                        // A bool is written as lowercase true or false inside json(...) so it
                        // lands as a JSON boolean rather than the integer 1 or 0 a bound bool
                        // would give.
                        path = $"{QuoteIdentifier(resourceLists.Data[i].Title)} = json_set({QuoteIdentifier(resourceLists.Data[i].Title)}, @RESOURCE_PATH{i}, json('{resourceLists.Data[i].Data?.ToString()?.ToLower()}'))";
                    }
                    else
                    {
                        // Any other value is bound directly, so numbers and plain strings are
                        // stored as JSON numbers and strings.
                        path = $"{QuoteIdentifier(resourceLists.Data[i].Title)} = json_set({QuoteIdentifier(resourceLists.Data[i].Title)}, @RESOURCE_PATH{i}, @RESOURCE_DATA{i})";
                    }
                    // Example: Title Config, SubTitle mode, filter Id gives UPDATE "T" SET
                    // "Config" = json_set("Config", @RESOURCE_PATH0, ...) WHERE "Id" =
                    // @PARTICULAR_DATA0; json_set adds the key if missing and replaces it if
                    // present.
                    _ = sqlCommandBuilder.Append($"UPDATE {QuoteIdentifier(title)} SET {path} {particularPartOfSqlCommand};");
                }

                updateCommand.CommandText = sqlCommandBuilder.ToString();


                for (int i = 0; i < particular.Data.Count; i++)
                {
                    _ = updateCommand.Parameters.AddWithValue($"@PARTICULAR_DATA{i}", particular.Data[i].Data);
                }

                for (int i = 0; i < resourceLists.Data.Count; i++)
                {
                    // The path is $. followed by SubTitle, so SubTitle a.b targets key b inside
                    // object a.
                    _ = updateCommand.Parameters.AddWithValue($"@RESOURCE_PATH{i}", $"$.{resourceLists.Data[i].SubTitle}");
                    // This test must match the one in the SQL loop above, so that a value wrapped
                    // in json() is bound as its text form.
                    if (resourceLists.Data[i].Data?.ToString() is not null && JsonParser.IsJson<JToken>(resourceLists.Data[i].Data?.ToString()))
                    {
                        _ = updateCommand.Parameters.AddWithValue($"@RESOURCE_DATA{i}", resourceLists.Data[i].Data?.ToString());
                        continue;
                    }
                    _ = updateCommand.Parameters.AddWithValue($"@RESOURCE_DATA{i}", resourceLists.Data[i].Data);
                }

                // An execution error, e.g. a missing column or invalid JSON, returns false; true
                // does not show whether any row matched.
                try
                {
                    await updateCommand.ExecuteNonQueryAsync();
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    db.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// データ削除
        /// </summary>
        /// <param name="title"></param>
        /// <param name="particular"></param>
        /// <returns></returns>
        public async Task<bool> DeleteData(string title, ResourceList particular)
        {
            // Without a filter the statement would delete every row, so an empty filter is
            // refused.
            if (particular.Data.Count == 0)
            {
                return false;
            }

            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
            };

            using (SqliteConnection db = new(connectionStringBuilder.ConnectionString))
            {
                await db.OpenAsync();
                SqliteCommand delete = new()
                {
                    Connection = db
                };

                StringBuilder particularPartOfSqlCommand = new();

                for (int i = 0; i < particular.Data.Count; i++)
                {
                    particularPartOfSqlCommand.Append(i == 0 ? " WHERE " : " AND ");
                    particularPartOfSqlCommand.Append($"{QuoteIdentifier(particular.Data[i].Title)} = @DATA{i}");
                }
                delete.CommandText =
                    $"DELETE FROM {QuoteIdentifier(title)}" + particularPartOfSqlCommand;

                for (int i = 0; i < particular.Data.Count; i++)
                {
                    _ = delete.Parameters.AddWithValue($"@DATA{i}", particular.Data[i].Data);
                }

                // Exceptions, e.g. for a missing table or column, reach the caller; true is
                // returned even when no row matched.
                await delete.ExecuteNonQueryAsync();
                db.Close();
            }
            return true;
        }

        /// <summary>
        /// SQLiteインフォメーションのテーブル項目構造
        /// </summary>
        public class ColumnList
        {
            /// <summary>
            /// ColumnList
            /// </summary>
            public readonly List<Column> Data = new();

            /// <summary>
            /// データ項目
            /// </summary>
            public class Column
            {
                /// <summary>
                /// Cid
                /// </summary>
                public object? cid;

                /// <summary>
                /// カラム名
                /// </summary>
                public string title = string.Empty;

                /// <summary>
                /// データタイプ
                /// </summary>
                public string dataType = string.Empty;

                /// <summary>
                ///  NOT NULL制約
                /// </summary>
                public long? notnull;

                /// <summary>
                /// デフォルト値
                /// </summary>
                public object? default_value;

                /// <summary>
                /// プライマリーキー
                /// </summary>
                public long? primary_key;
            }
        }
    }
}
