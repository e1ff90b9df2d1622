/*
 * Runs SQLiteAccessor against a database file in a unique temporary folder and treats it as a
 * keyed table store. Initialize creates a table or checks its layout from key columns and other
 * columns. CreateData, ReadData, UpdateData and DeleteData take ResourceList filters and values.
 * UpdateResource changes the columns of existing rows. JsonResourceList edits change single paths
 * inside JSON text columns.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub.Core.Interface.Model;
using BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor;
using Microsoft.Data.Sqlite;

namespace BrivaVo.ConnectHub.Tests.Core
{
    public class LocalStorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own folder and
        /// database.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        private readonly SQLiteAccessor _db;

        public LocalStorageTests()
        {
            _db = new SQLiteAccessor(new TempFolder(_folder));
        }

        public void Dispose()
        {
            // Pooled connections can keep hub.db open, and then deleting the folder would fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }

        private sealed class TempFolder(string path) : ISQLiteAccessorInitializer
        {
            public string GetFolderPath() => path;

            public string GetDBFileName() => "hub.db";
        }

        /// <summary>
        /// Builds a ResourceList with every entry typed "TEXT". Initialize gets null data, meaning
        /// column names only. Writes get values, and filters get the key value to match.
        /// </summary>
        private static ResourceList List(params (string Title, object? Data)[] items)
        {
            var list = new ResourceList();
            list.Data.AddRange(items.Select(x => new ResourceList.Resource { Title = x.Title, DataType = "TEXT", Data = x.Data }));
            return list;
        }

        private static string[] Titles(ResourceList row) => row.Data.Select(x => x.Title).ToArray();

        /// <summary>
        /// Single throws when the title is absent or repeated, so this also checks that the row
        /// holds exactly one such column.
        /// </summary>
        private static string? Value(ResourceList row, string title) => row.Data.Single(x => x.Title == title).Data as string;

        [Fact]
        public async Task StoresReadsUpdatesDeletesAndChangesColumns()
        {
            Assert.True(await _db.Initialize("P", List(("Id", null)), List(("Name", null), ("Config", null))));
            Assert.True(await _db.CreateData("P", List(("Id", "p1"), ("Name", "one"), ("Config", "{}"))));
            Assert.True(await _db.CreateData("P", List(("Id", "p2"), ("Name", "two"), ("Config", "{}"))));
            // An empty ResourceList used as a filter reads every row, here two.
            Assert.Equal(2, (await _db.ReadData("P", new ResourceList())).Count);

            Assert.True(await _db.UpdateData("P", List(("Id", "p2")), List(("Name", "TWO"))));
            Assert.Equal("TWO", Value(Assert.Single(await _db.ReadData("P", List(("Id", "p2")))), "Name"));
            Assert.True(await _db.DeleteData("P", List(("Id", "p1"))));

            // Name を落とし、既定値つきの Note を足す: 残った行はそのまま
            Assert.True(await _db.UpdateResource("P", List(("Name", null)), new ResourceList(), List(("Note", "x"))));
            var row = Assert.Single(await _db.ReadData("P", new ResourceList()));
            // The dropped Name column is gone, and Note is appended after the surviving columns.
            // The row that existed before the change takes Note's default value "x".
            Assert.Equal(new[] { "Id", "Config", "Note" }, Titles(row));
            Assert.Equal(new[] { "p2", "{}", "x" }, row.Data.Select(x => x.Data as string));
            // Initialize with the new layout returns true, which shows the stored layout now
            // matches it.
            Assert.True(await _db.Initialize("P", List(("Id", null)), List(("Config", null), ("Note", null))));
        }

        [Theory]
        [InlineData(new[] { "Id" }, new[] { "Name", "Extra" })]
        [InlineData(new[] { "Id" }, new string[0])]
        [InlineData(new[] { "Id", "Name" }, new string[0])]
        public async Task InitializeReportsALayoutMismatch(string[] keys, string[] columns)
        {
            // The table starts as key Id plus column Name. Each case then differs from that
            // layout: an extra column Extra, no Name at all, or Name listed as a key instead of a
            // column. Initialize must report false for each.
            Assert.True(await _db.Initialize("P", List(("Id", null)), List(("Name", null))));
            var keyList = List(keys.Select(x => (x, (object?)null)).ToArray());
            var columnList = List(columns.Select(x => (x, (object?)null)).ToArray());
            Assert.False(await _db.Initialize("P", keyList, columnList));
        }

        [Fact]
        public async Task RefusesWritesWithoutAFilter()
        {
            await _db.Initialize("P", List(("Id", null)), List(("Name", null)));
            await _db.CreateData("P", List(("Id", "p1"), ("Name", "one")));
            // An empty filter would match every row, and both writes are refused. The final read
            // shows p1 still holds "one".
            Assert.False(await _db.UpdateData("P", new ResourceList(), List(("Name", "all"))));
            Assert.False(await _db.DeleteData("P", new ResourceList()));
            Assert.Equal("one", Value(Assert.Single(await _db.ReadData("P", new ResourceList())), "Name"));
        }

        [Fact]
        public async Task EditsKeysInsideJson()
        {
            await _db.Initialize("P", List(("Id", null)), List(("Config", null)));
            await _db.CreateData("P", List(("Id", "p1"), ("Config", "{\"a\":{\"b\":1}}")));
            await _db.CreateData("P", List(("Id", "p2"), ("Config", "{\"a\":{\"b\":1}}")));

            var edits = new JsonResourceList();
            // SubTitle is a dotted path inside the Config JSON. "a.b" replaces the nested 1 with
            // the string "text".
            edits.Data.Add(new ResourceList.Resource { Title = "Config", SubTitle = "a.b", Data = "text" });
            // The expected result stores this string as the object {"x":1}, not as quoted text.
            // The boolean on the next line becomes a JSON true.
            edits.Data.Add(new ResourceList.Resource { Title = "Config", SubTitle = "c", Data = "{\"x\":1}" });
            edits.Data.Add(new ResourceList.Resource { Title = "Config", SubTitle = "d", Data = true });
            Assert.True(await _db.UpdateData("P", List(("Id", "p1")), edits));

            var rows = await _db.ReadData("P", new ResourceList());
            Assert.Equal("{\"a\":{\"b\":\"text\"},\"c\":{\"x\":1},\"d\":true}", Value(rows.Single(r => Value(r, "Id") == "p1"), "Config"));
            // The filter Id = p1 confines the edit, so p2 keeps its original JSON.
            Assert.Equal("{\"a\":{\"b\":1}}", Value(rows.Single(r => Value(r, "Id") == "p2"), "Config"));

            // 絞り込みなしでは各行が自分の JSON を編集する; 無い列は false
            var one = new JsonResourceList();
            one.Data.Add(new ResourceList.Resource { Title = "Config", SubTitle = "e", Data = 1 });
            // Unlike plain UpdateData, a JSON edit with an empty filter is accepted. Each row gets
            // the new key "e" added to its own document.
            Assert.True(await _db.UpdateData("P", new ResourceList(), one));
            Assert.Equal("{\"a\":{\"b\":1},\"e\":1}", Value(Assert.Single(await _db.ReadData("P", List(("Id", "p2")))), "Config"));
            one.Data[0].Title = "Missing";
            // Naming a column the table does not have makes the update return false.
            Assert.False(await _db.UpdateData("P", List(("Id", "p1")), one));
        }

        [Fact]
        public async Task RebuildKeepsTypedDefaultsAndRowsWhenItFails()
        {
            // Level is typed NUMERIC with the default 0. The rows created next give only Id, so
            // they rely on that default.
            var columns = List(("Level", 0));
            columns.Data[0].DataType = "NUMERIC";
            await _db.Initialize("P", List(("Id", null)), columns);
            await _db.CreateData("P", List(("Id", "p1")));
            await _db.CreateData("P", List(("Id", "p2")));
            Assert.True(await _db.UpdateResource("P", new ResourceList(), new ResourceList(), List(("Note", null))));

            // 既定値が重なるキー列への作り直しは失敗し、元の行は残る
            await Assert.ThrowsAsync<SqliteException>(() => _db.UpdateResource("P", List(("Id", null)), List(("Slot", "s")), new ResourceList()));
            Assert.Equal(2, (await _db.ReadData("P", new ResourceList())).Count);
        }
    }
}
