/*
 * Exercises the server's HTTP API end to end through one shared ServerFixture, so every test talks
 * to the same process and database. Each test creates its own table name so rows and unique values
 * from other tests cannot interfere. Requests carry the action and its arguments in the query
 * string and rows as JSON bodies. Most checks are on status codes and on the rows read back. One
 * test restarts the shared server, which replaces the token that the later requests pick up.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// Ogni test usa una tabella sua sullo stesso server
public class ServerTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _server;

    public ServerTests(ServerFixture server)
    {
        _server = server;
    }

    /// <summary>
    /// Fails the test here on any non-OK status, so a bad select is reported as a status mismatch
    /// rather than as a JSON parse error.
    /// </summary>
    private async Task<JArray> Select(string query)
    {
        (HttpStatusCode status, string body) = await _server.Send("action=select&" + query);
        Assert.Equal(HttpStatusCode.OK, status);
        return JArray.Parse(body);
    }

    // Crea la tabella con id autoincrement e name unique, e vi inserisce i nomi dati
    private async Task CreateNames(string table, params string[] names)
    {
        // Every insert sends id 0 and age 20, so the rows are numbered in argument order. For
        // example, CreateNames("t", "Ann", "Bob") gives Ann id 1 and Bob id 2, both with age 20.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send($"action=create&table={table}&columns=id:autoincrement,name:unique,age:int&indexes=name")).Item1);
        foreach (string name in names)
        {
            Assert.Equal(HttpStatusCode.OK, (await _server.Send($"action=insert&table={table}", $"{{\"id\":0,\"name\":\"{name}\",\"age\":20}}")).Item1);
        }
    }

    [Fact]
    public async Task LoginGivesATokenThatIsAccepted()
    {
        string token = await _server.Login("admin", "secret");
        // The token is passed explicitly, so this checks the freshly issued token rather than the
        // stored one. Passing null at the end sends no header and must give 401.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=select&table=undb_system", null, token)).Item1);
        Assert.Null(await _server.Login("admin", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Send("action=select&table=undb_system", null, null)).Item1);
    }

    [Fact]
    public async Task CreateRefusesAnExistingTableAndAnUnknownType()
    {
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=create&table=created&columns=id:autoincrement,name")).Item1);
        // Creating the same name twice gives a conflict. An unknown column type gives 400, and so
        // does an index on a column that is not in the list.
        Assert.Equal(HttpStatusCode.Conflict, (await _server.Send("action=create&table=created&columns=id:autoincrement,name")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=create&table=badtype&columns=id:float")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=create&table=indexed&columns=id:autoincrement,name:unique&indexes=missing")).Item1);
        // This succeeds under the name just refused, so a rejected create leaves no table behind.
        // A name containing "../" is refused.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=create&table=indexed&columns=id:autoincrement,name:unique&indexes=name")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=create&table=../outside&columns=name")).Item1);
    }

    [Fact]
    public async Task InsertNumbersRowsAndConvertsValues()
    {
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=create&table=typed&columns=id:autoincrement,age:int,active:boolean,name:unique")).Item1);
        // The string values "30" and "true" are stored as typed values. The second insert has no
        // id but still gets 2, so ids come from a counter whether id is 0 or absent.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=typed", "{\"id\":0,\"age\":\"30\",\"active\":\"true\",\"name\":\"Ann\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=typed", "{\"age\":\"31\",\"active\":\"false\",\"name\":\"Bob\"}")).Item1);
        JArray rows = await Select("table=typed");
        Assert.Equal(1, rows[0]["id"].Value<int>());
        Assert.Equal(2, rows[1]["id"].Value<int>());
        Assert.Equal(JTokenType.Integer, rows[0]["age"].Type);
        Assert.Equal(30, rows[0]["age"].Value<int>());
        Assert.Equal(JTokenType.Boolean, rows[1]["active"].Type);
        Assert.False(rows[1]["active"].Value<bool>());
        // A repeated unique name gives 400 and a missing table gives 404. The count of 2
        // afterwards shows that neither refused insert added a row.
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=insert&table=typed", "{\"id\":0,\"name\":\"Ann\"}")).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Send("action=insert&table=missing", "{\"id\":0}")).Item1);
        Assert.Equal(2, (await Select("table=typed")).Count);
    }

    [Fact]
    public async Task SelectGivesAllRowsOrTheChosenColumnsWhereMatched()
    {
        await CreateNames("selected", "Ann", "Bob", "Cy");
        Assert.Equal(3, (await Select("table=selected")).Count);
        // The columns argument keeps only name, so the matched row serializes as exactly
        // {"name":"Bob"}.
        JArray rows = await Select("table=selected&columns=name&where=id=2");
        Assert.Single(rows);
        Assert.Equal("{\"name\":\"Bob\"}", rows[0].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=select&table=../selected")).Item1);
    }

    [Fact]
    public async Task UpdateChangesTheRowWithThatNumber()
    {
        await CreateNames("updated", "Ann", "Bob");
        // The string "42" is converted to an int and only row 2 changes, so Ann keeps 20 and Bob
        // gets 42. An id of 0 is refused.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=update&table=updated&id=2", "{\"age\":\"42\"}")).Item1);
        JArray rows = await Select("table=updated");
        Assert.Equal(20, rows[0]["age"].Value<int>());
        Assert.Equal(42, rows[1]["age"].Value<int>());
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=update&table=updated&id=0", "{\"age\":1}")).Item1);
        // After Ann (id 1) is deleted, id 2 still reaches Bob, so ids are stored numbers and not
        // list positions.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=delete&table=updated&where=name=Ann")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=update&table=updated&id=2", "{\"age\":\"43\"}")).Item1);
        Assert.Equal(43, (await Select("table=updated&where=id=2"))[0]["age"].Value<int>());
    }

    [Fact]
    public async Task UpdateOfAUniqueColumnStoresTheValueAndRefusesAnotherRowsValue()
    {
        await CreateNames("renamed", "Ann", "Bob", "Cy");
        // Renaming Bob frees "Bob", which is why the later insert of Bob succeeds. Renaming row 3
        // to Ann, still held by row 1, gives 400.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=update&table=renamed&id=2", "{\"name\":\"Bobby\"}")).Item1);
        Assert.Equal("Bobby", (await Select("table=renamed&where=id=2"))[0]["name"].ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=update&table=renamed&id=3", "{\"name\":\"Ann\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=renamed", "{\"id\":0,\"name\":\"Bob\"}")).Item1);
    }

    [Fact]
    public async Task DeleteRemovesOnlyMatchingRowsAndFreesTheirUniqueValues()
    {
        await CreateNames("deleted", "Ann", "Bob", "Cy");
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=delete&table=deleted&where=name=Ann")).Item1);
        JArray rows = await Select("table=deleted");
        Assert.Equal(new[] { "Bob", "Cy" }, new[] { rows[0]["name"].ToString(), rows[1]["name"].ToString() });
        // Setting row 2 to its own current name is accepted, but Cy belongs to row 3 and is
        // refused. Ann is free again after the delete.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=update&table=deleted&id=2", "{\"name\":\"Bob\"}")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=update&table=deleted&id=2", "{\"name\":\"Cy\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=deleted", "{\"id\":0,\"name\":\"Ann\"}")).Item1);
    }

    [Fact]
    public async Task AFailedRequestAnswers500AndTheServerGoesOn()
    {
        await CreateNames("failed", "Ann");
        // The value "abc" cannot become an int, so both requests give 500. The later inserts of
        // Bob and Cy succeed with ids 2 and 3. This shows that the failed requests neither used up
        // a counter value nor kept Bob or Cy as taken unique values.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _server.Send("action=insert&table=failed", "{\"id\":0,\"name\":\"Bob\",\"age\":\"abc\"}")).Item1);
        Assert.Equal(HttpStatusCode.InternalServerError, (await _server.Send("action=update&table=failed&id=1", "{\"name\":\"Cy\",\"age\":\"abc\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=failed", "{\"name\":\"Bob\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=failed", "{\"name\":\"Cy\"}")).Item1);
        Assert.Equal(new[] { 1, 2, 3 }, (await Select("table=failed")).Select(r => r["id"].Value<int>()));
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Send("action=unknown")).Item1);
    }

    [Fact]
    public async Task AUserInsertedInTheSystemTableCanLogIn()
    {
        // A row inserted into undb_system becomes a login. The stored password differs from the
        // one sent, and a repeated username such as admin is refused.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=undb_system", "{\"id\":0,\"username\":\"bob\",\"password\":\"pw\"}")).Item1);
        Assert.NotNull(await _server.Login("bob", "pw"));
        Assert.NotEqual("pw", (await Select("table=undb_system&where=username=bob"))[0]["password"].ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=insert&table=undb_system", "{\"username\":\"admin\",\"password\":\"pw\"}")).Item1);
        int id = (await Select("table=undb_system&where=username=bob"))[0]["id"].Value<int>();
        // Changing the password row makes only the new password work. Deleting the row removes the
        // login.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send($"action=update&table=undb_system&id={id}", "{\"password\":\"pw2\"}")).Item1);
        Assert.Null(await _server.Login("bob", "pw"));
        Assert.NotNull(await _server.Login("bob", "pw2"));
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=delete&table=undb_system&where=username=bob")).Item1);
        Assert.Null(await _server.Login("bob", "pw2"));
    }

    [Fact]
    public async Task TablesKeepTypesCountersAndUniqueValuesAfterARestart()
    {
        await CreateNames("restarted", "Ann");
        // Restart also replaces the fixture's token, so every later request in this class uses the
        // new one.
        _server.Restart();
        // The new row gets id 2 and its "21" is stored as int 21. Ann is still refused as a
        // duplicate. This shows that the counter, column types and unique values survived the
        // restart.
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=restarted", "{\"name\":\"Bob\",\"age\":\"21\"}")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.Send("action=insert&table=restarted", "{\"name\":\"Ann\"}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=update&table=restarted&id=1", "{\"name\":\"Anna\"}")).Item1);
        JArray rows = await Select("table=restarted");
        Assert.Equal("Anna", rows[0]["name"].ToString());
        Assert.Equal(2, rows[1]["id"].Value<int>());
        Assert.Equal(21, rows[1]["age"].Value<int>());
        Assert.Equal(HttpStatusCode.OK, (await _server.Send("action=insert&table=undb_system", "{\"username\":\"carl\",\"password\":\"pw\"}")).Item1);
    }
}
