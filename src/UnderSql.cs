/*
 * Serves a small JSON-file database over HTTP: each table is a JSON array in data/<table>.undb,
 * and its column types are stored in data/<table>.schema. The user accounts live in
 * data/undb_system.undb, which requests address as table "undb_system". RunAsync takes one request
 * at a time, and HandleRequestAsync picks a handler from the "action" query parameter; every
 * action except login needs a bearer token issued by login and signed with a key made at startup.
 * Per-table caches of column types, autoincrement counters and unique-value indexes (value to row
 * position) are filled lazily by GetColumnTypes and must match the row order in the file. Insert
 * and update drop a table's cache when they fail so that it is rebuilt from disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

/// <summary>
/// Holds the HTTP listener and every in-memory cache; all request handling and file access goes
/// through this class.
/// </summary>
class UndbServer
{
    /// <summary>
    /// A relative path, so tables are created under the process's working directory.
    /// </summary>
    private const string DataDirectory = "data";
    private HttpListener listener;
    private const string SystemTableName = "users";
    /// <summary>
    /// Username mapped to the hex SHA-256 of the password, as stored in the system file; login
    /// compares against this map, not the file.
    /// </summary>
    private Dictionary<string, string> _users = new Dictionary<string, string>();
    /// <summary>
    /// Table name mapped to the last number handed out. Insert increments before assigning, so a
    /// fresh counter of 0 gives the first row 1.
    /// </summary>
    private Dictionary<string, int> _autoincrementIndexes = new Dictionary<string, int>();
    /// <summary>
    /// Keyed "table.column"; each value, in its ToString form, maps to the positions of the rows
    /// that hold it in the file's array, so the lists must be rebuilt whenever rows shift.
    /// </summary>
    private Dictionary<string, Dictionary<object, List<int>>> _indexes = new Dictionary<string, Dictionary<object, List<int>>>(); // Per colonne 'unique'
    /// <summary>
    /// An entry here also means the table's counter and unique indexes were loaded; removing it
    /// makes GetColumnTypes reload all three from disk.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _columnTypes = new Dictionary<string, Dictionary<string, string>>(); // Nome tabella -> Nome colonna -> Tipo
    /// <summary>
    /// Tokens issued before a restart fail signature validation afterwards.
    /// </summary>
    private byte[] _jwtKey = RandomNumberGenerator.GetBytes(32); // Chiave di firma dei token, nuova a ogni avvio

    /// <summary>
    /// Creates the data folder, registers one prefix per IPv4 address of the host on port 6630,
    /// then loads the user map. Start is called only inside the loop, so a host with no IPv4
    /// address leaves the listener unstarted.
    /// </summary>
    public UndbServer()
    {
        Directory.CreateDirectory(DataDirectory);

        listener = new HttpListener();
        int port = 6630;
        string myIP = "";
        // Resolves the machine's own name to find the addresses to listen on.
        var host = Dns.GetHostEntry(Dns.GetHostName());
        listener.Prefixes.Clear();
        
        // Mostra l'IP locale della macchina
       
        foreach (var ip in host.AddressList)
        {
            // IPv6 addresses are skipped.
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                myIP = string.Format("http://{0}:{1}", ip, port);
                _Log(1, "Network IP : " + myIP);
                // HttpListener requires every prefix to end with "/".
                listener.Prefixes.Add(myIP + "/");
                listener.Start();
            }
        }
        LoadUsersFromDatabase();
    }
        
        /// <summary>
        /// Prefixes the message with the current local time and prints it only when Tipo is 1; any
        /// other Tipo value is dropped.
        /// </summary>
        public static void _Log(int Tipo, string msg, params object[] arg) {
            msg = $"{DateTimeOffset.Now} - " + msg;
            if (Tipo == 1) {
                Console.WriteLine(msg);
            }
        }


    /// <summary>
    /// Rebuilds the user map from the system file. It runs at startup and after any update or
    /// delete on undb_system. If the file is missing, the map is left as it is.
    /// </summary>
    private void LoadUsersFromDatabase()
        {
            string systemTablePath = Path.Combine(DataDirectory, "undb_system.undb");

            if (File.Exists(systemTablePath))
            {
                JArray users = JArray.Parse(File.ReadAllText(systemTablePath));

                _users.Clear(); // Un utente tolto dal file non resta in memoria
                foreach (JObject user in users)
                {
                    string username = user["username"].Value<string>();
                    string password = user["password"].Value<string>();
                    _users[username] = password;
                }
            }
        }

    // Tipi di colonna della tabella; dopo un riavvio si rileggono da data/<tabella>.schema, e contatore e indici 'unique' dalle righe
    private Dictionary<string, string> GetColumnTypes(string tableName)
    {
        // The first use of a table reads its schema and rows from disk. A missing schema file
        // throws here and the caller's error handling answers.
        if (!_columnTypes.ContainsKey(tableName))
        {
            Dictionary<string, string> columnTypes = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(DataDirectory, $"{tableName}.schema")));
            JArray table = JArray.Parse(File.ReadAllText(Path.Combine(DataDirectory, $"{tableName}.undb")));
            foreach (var column in columnTypes)
            {
                if (column.Value == "autoincrement")
                {
                    // Rows without the column give null, which Max skips; an empty table yields
                    // null and so 0. Example: ids 1, 2 and 5 set the counter to 5, so the next
                    // insert gets 6.
                    _autoincrementIndexes[tableName] = table.Max(r => (int?)r[column.Key]) ?? 0;
                }
                else if (column.Value == "unique")
                {
                    IndexColumn(tableName, column.Key, table);
                }
            }
            // Cached only after the loop, so a failure above leaves the table uncached and the
            // next call tries again.
            _columnTypes[tableName] = columnTypes;
        }
        return _columnTypes[tableName];
    }

    // Ricostruisce l'indice 'unique' della colonna con le posizioni delle righe
    private void IndexColumn(string tableName, string columnName, JArray table)
    {
        // Replaces any existing index for the column rather than merging into it.
        string indexKey = $"{tableName}.{columnName}";
        _indexes[indexKey] = new Dictionary<object, List<int>>();
        for (int i = 0; i < table.Count; i++)
        {
            // Rows without the property are skipped. Values are stored as strings to match the
            // ToString lookups in insert and update. Example: rows {"u":"a"},{"u":"b"},{"u":"a"}
            // give "a"→[0,2] and "b"→[1].
            string value = table[i][columnName]?.ToString();
            if (value != null)
            {
                if (!_indexes[indexKey].ContainsKey(value))
                {
                    _indexes[indexKey].Add(value, new List<int>());
                }
                _indexes[indexKey][value].Add(i);
            }
        }
    }

    /// <summary>
    /// Each request is fully handled before the next is accepted, so the shared dictionaries and
    /// files are only touched by one request at a time.
    /// </summary>
    public async Task RunAsync()
    {
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            await HandleRequestAsync(context);
        }
    }

    /// <summary>
    /// Returns false when the name is already in memory. Otherwise it appends to the system file,
    /// giving the new row an id equal to the number of existing rows (two users give id 2), and
    /// records the hash in memory.
    /// </summary>
    public bool CreateUser(string username, string password)
    {
        if (_users.ContainsKey(username))
        {
            return false;
        }
        
        string hashedPassword = HashPassword(password);

        string systemTablePath = Path.Combine(DataDirectory, "undb_system.undb");

        JArray users = File.Exists(systemTablePath) ? JArray.Parse(File.ReadAllText(systemTablePath)) : new JArray();

        JObject newUser = new JObject
        {
            ["id"] = users.Count,
            ["username"] = username,
            ["password"] = hashedPassword,
            ["timestamp"] = DateTime.UtcNow
        };

        users.Add(newUser);

        // The whole file is rewritten, not appended to.
        File.WriteAllText(systemTablePath, users.ToString(Formatting.Indented));

        _users[username] = hashedPassword;

        return true;
    }

    /// <summary>
    /// Creates the system table and its schema only when the file does not exist yet; it returns
    /// false otherwise.
    /// </summary>
    public bool CreateSystemDatabase()
    {
        string systemTablePath = Path.Combine(DataDirectory, "undb_system.undb");

        if (!File.Exists(systemTablePath))
        {
            JArray users = new JArray();

            foreach (var user in _users)
            {
                string username = user.Key;
                string hashedPassword = HashPassword(user.Value);

                JObject newUser = new JObject
                {
                    ["id"] = users.Count,
                    ["username"] = username,
                    ["password"] = hashedPassword,
                    ["timestamp"] = DateTime.UtcNow
                };

                users.Add(newUser);
            }
            _autoincrementIndexes.Add("undb_system", 0);
            // With this schema, GetColumnTypes treats undb_system like any other table: id is
            // numbered and username is indexed as unique.
            File.WriteAllText(Path.Combine(DataDirectory, "undb_system.schema"), JsonConvert.SerializeObject(new Dictionary<string, string> { ["id"] = "autoincrement", ["username"] = "unique", ["password"] = "string" }));

            File.WriteAllText(systemTablePath, users.ToString(Formatting.Indented));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes. The result is deterministic, so
    /// the same password always yields the same string, which login compares directly.
    /// </summary>
    private string HashPassword(string password)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < hashedBytes.Length; i++)
            {
                builder.Append(hashedBytes[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Every path writes a response. Handlers without their own try (login, delete, select) fall
    /// through to the outer catch, which answers 404.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string action = request.QueryString["action"];
        string tableName = request.QueryString["table"];

        // Path.GetFileName strips any directory part, so names such as "a/b" or "../x" differ from
        // their result and are refused before they can reach a file path under data.
        if (tableName != null && tableName != Path.GetFileName(tableName))
        {
            SendJsonResponse(response, new { success = false, message = "Nome tabella non valido." }, 400);
            return;
        }

        try {
        switch (action)
        {
            case "login":
                await HandleLoginAsync(request, response);
                break;

            case "create":
                if (IsAuthenticated(request))
                {
                    await HandleCreateTableAsync(request, response);
                }
                else
                {
                    SendUnauthorizedResponse(response);
                }
                break;

            case "insert":
                if (IsAuthenticated(request))
                {
                    await HandleInsertAsync(request, response);
                }
                else
                {
                    SendUnauthorizedResponse(response);
                }
                break;

            case "update":
                if (IsAuthenticated(request))
                {
                    await HandleUpdateAsync(request, response);
                }
                else
                {
                    SendUnauthorizedResponse(response);
                }
                break;

            case "delete":
                if (IsAuthenticated(request))
                {
                    await HandleDeleteAsync(request, response);
                }
                else
                {
                    SendUnauthorizedResponse(response);
                }
                break;

            case "select":
                if (IsAuthenticated(request))
                {
                    await HandleSelectAsync(request, response);
                }
                else
                {
                    SendUnauthorizedResponse(response);
                }
                break;

            // A missing or unknown action also lands here.
            default:
                SendNotFoundResponse(response);
                break;
        }
        } catch(Exception) {
            SendNotFoundResponse(response);
        }
    }

    /// <summary>
    /// A body that is not valid JSON throws, and the dispatcher answers 404.
    /// </summary>
    private async Task HandleLoginAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        string body = await new StreamReader(request.InputStream).ReadToEndAsync();
        JObject loginData = JObject.Parse(body);

        string username = loginData["username"].Value<string>();
        string password = loginData["password"].Value<string>();

        string hashedPassword = HashPassword(password);

        // The name must exist and the SHA-256 of the given password must equal the stored hash; on
        // success the token is returned in "data".
        if (_users.ContainsKey(username) && _users[username] == hashedPassword)
        {
            string jwt = GenerateJwtToken(username);
            SendJsonResponse(response, new { success = true, data = jwt}, statusCode: 200);
        }
        else
        {
            SendJsonResponse(response, new { success = false, message = "Credenziali non valide" }, statusCode: 401);
        }
    }

    /// <summary>
    /// Issuer, audience and signing key must match what IsAuthenticated checks; the token carries
    /// the username as its name claim and lasts one hour.
    /// </summary>
    private string GenerateJwtToken(string username)
    {
        var tokenHandler = new JwtSecurityTokenHandler();

        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }),
            Issuer = "UnderDB",
            Audience = "UNDSQL",
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(_jwtKey), SecurityAlgorithms.HmacSha256Signature)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Columns come as comma-separated "name:type" pairs, with "string" as the type when none is
    /// given. Example: "id:autoincrement,mail:unique,age:int" gives
    /// {"id":"autoincrement","mail":"unique","age":"int"}. All validation happens before any file
    /// or column types are written.
    /// </summary>
    private async Task HandleCreateTableAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string tableName = request.QueryString["table"];
            // A missing columns parameter makes Split throw, which the catch turns into a 500.
            string[] columns = request.QueryString["columns"].Split(',');

            if (string.IsNullOrWhiteSpace(tableName) || columns.Length == 0)
            {
                SendJsonResponse(response, new { success = false, message = "Nome tabella e colonne richiesti." }, 400);
                return;
            }

            string filePath = Path.Combine(DataDirectory, $"{tableName}.undb");

            // An existing table is refused with 409, whatever its schema.
            if (File.Exists(filePath))
            {
                SendJsonResponse(response, new { success = false, message = "Tabella già esistente." }, 409);
                return;
            }

            Dictionary<string, string> columnTypes = new Dictionary<string, string>();
            foreach (string column in columns)
            {
                string[] parts = column.Split(':');
                string columnName = parts[0];
                string columnType = parts.Length > 1 ? parts[1] : "string";

                if (!new[] { "autoincrement", "unique", "boolean", "int", "string" }.Contains(columnType))
                {
                    SendJsonResponse(response, new { success = false, message = $"Tipo di colonna non valido: {columnType}" }, 400);
                    return;
                }

                // A repeated column name keeps the last type given.
                columnTypes[columnName] = columnType;
            }

            // Gestione degli indici durante la creazione della tabella
            string[] indexes = request.QueryString["indexes"]?.Split(',') ?? new string[0];
            if (indexes.Length > 0)
            {
                foreach (string index in indexes)
                {
                    if (!columnTypes.ContainsKey(index))
                    {
                        SendJsonResponse(response, new { success = false, message = $"Colonna dell'indice non trovata: {index}" }, 400);
                        return;
                    }
                    // Only autoincrement and unique columns can be listed; each gets an empty
                    // index that insert will fill.
                    if (columnTypes[index] == "autoincrement" || columnTypes[index] == "unique")
                    {
                        _indexes[$"{tableName}.{index}"] = new Dictionary<object, List<int>>();
                    }
                    else
                    {
                        SendJsonResponse(response, new { success = false, message = $"Tipo di colonna non indicizzabile: {columnTypes[index]}" }, 400);
                        return;
                    }
                }
            }

            // Caching here means GetColumnTypes will not read the schema back. Unique columns not
            // listed in indexes get their index from insert on first use.
            _columnTypes[tableName] = columnTypes;

            await File.WriteAllTextAsync(filePath, "[]");
            await File.WriteAllTextAsync(Path.Combine(DataDirectory, $"{tableName}.schema"), JsonConvert.SerializeObject(columnTypes));
            // The raw entry "id" with no type also starts a counter, even though its type is
            // string.
            if (columns.Contains("id") || columnTypes.ContainsValue("autoincrement"))
            {
                _autoincrementIndexes.Add(tableName, 0);
            }

            SendJsonResponse(response, new { success = true }, 200);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Errore in HandleCreateTableAsync: " + ex.Message);
            HandleException(response, ex);
        }
    }

    /// <summary>
    /// Loads the types, numbers autoincrement columns, converts and checks each field, appends the
    /// row, records unique values, then rewrites the file. The file is written last, so a failure
    /// earlier leaves it unchanged.
    /// </summary>
    private async Task HandleInsertAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string tableName = request.QueryString["table"];
            string filePath = Path.Combine(DataDirectory, $"{tableName}.undb");

            if (!File.Exists(filePath))
            {
                SendJsonResponse(response, new { success = false, message = "Tabella non trovata" }, statusCode: 404);
                return;
            }

            string body = await new StreamReader(request.InputStream).ReadToEndAsync();

            JObject data = JObject.Parse(body);
            Dictionary<string, string> columnTypes = GetColumnTypes(tableName);

            // Anche una colonna autoincrement non mandata viene numerata
            foreach (string columnName in columnTypes.Keys.Where(c => columnTypes[c] == "autoincrement" && !data.ContainsKey(c)))
            {
                // Puts the missing column first in the row with a placeholder 0 that the loop
                // below replaces.
                data.AddFirst(new JProperty(columnName, 0));
            }

            // Assegna l'ID autoincrementale
            foreach (var prop in data.Properties())
            {
                string columnName = prop.Name;

                if (!columnTypes.ContainsKey(columnName))
                {
                    // Fields not in the schema are still kept in the stored row; they just get no
                    // conversion or check.
                    continue; // Salta questo campo se non è definito
                }

                string columnType = columnTypes[columnName];

                    if (columnType == "autoincrement")
                    {
                        // Example: a counter at 5 becomes 6 and the row gets 6.
                        _autoincrementIndexes[tableName]++;
                        data[columnName] = _autoincrementIndexes[tableName];
                    }
                    else if (columnType == "unique")
                    {
                        string indexKey = $"{tableName}.{columnName}";
                        string value = prop.Value.ToString();
                        // Values are compared as strings, so 1 and "1" count as duplicates.
                        if (_indexes.ContainsKey(indexKey) && _indexes[indexKey].ContainsKey(value))
                        {
                            SendJsonResponse(response, new { success = false, message = $"Valore duplicato per la colonna '{columnName}'" }, 400);
                            return;
                        }
                        if (!_indexes.ContainsKey(indexKey))
                        {
                            _indexes[indexKey] = new Dictionary<object, List<int>>();
                        }
                        // Reserves the value now; the row's position is added once the row has
                        // been appended below.
                        _indexes[indexKey][value] = new List<int>();
                    }
                    else if (columnType == "boolean")
                    {
                        // Accepts "true" or "false" in any letter case; anything else throws
                        // FormatException and the request gets a 500.
                        data[columnName] = bool.Parse(prop.Value.ToString());
                    }
                    else if (columnType == "int")
                    {
                        // "12" is accepted, while "1.5" or "abc" throw and give a 500.
                        data[columnName] = int.Parse(prop.Value.ToString());
                    }
                
            }
            JArray table = JArray.Parse(File.ReadAllText(filePath));
            table.Add(data);

            // Aggiunge l'indice all'indice radice
            foreach (var prop in data.Properties())
            {
                string columnName = prop.Name;
                if (columnTypes.ContainsKey(columnName) && columnTypes[columnName] == "unique")
                {
                    string indexKey = $"{tableName}.{columnName}";
                    string value = prop.Value.ToString();
                    // The new row is last, so with three earlier rows its position is 3.
                    _indexes[indexKey][value].Add(table.Count - 1);
                }
            }

            // For the system table, the password is hashed before the write and the in-memory map
            // is updated, so login works with the plain password at once.
            if (tableName == "undb_system" && data.ContainsKey("password"))
            {
                data["password"] = HashPassword(data["password"].ToString());
                _users[data["username"].ToString()] = data["password"].ToString();
            }

            File.WriteAllText(filePath, table.ToString(Formatting.Indented));
            SendJsonResponse(response, new { success = true }, statusCode: 200);
        }
        catch (Exception ex)
        {
            _columnTypes.Remove(request.QueryString["table"]); // al prossimo uso tipi, contatore e indici si rileggono dal file
            HandleException(response, ex);
            System.Console.WriteLine("Errore in HandleInsertAsync: " + ex.Message);
        }
    }

    /// <summary>
    /// Finds one row by the id query parameter, applies the typed fields from the JSON body, keeps
    /// unique indexes in step, then rewrites the file. Ids below 1 or not numeric are refused with
    /// 400.
    /// </summary>
    private async Task HandleUpdateAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string tableName = request.QueryString["table"];
            string id = request.QueryString["id"];
            string filePath = Path.Combine(DataDirectory, $"{tableName}.undb");

            if (!File.Exists(filePath))
            {
                SendJsonResponse(response, new { success = false, message = "Tabella non trovata" }, 404);
                return;
            }

            if (!int.TryParse(id, out int recordId) || recordId <= 0)
            {
                SendJsonResponse(response, new { success = false, message = "ID non valido" }, 400);
                return;
            }

            string body = await new StreamReader(request.InputStream).ReadToEndAsync();
            JObject updatedData = JObject.Parse(body);

            Dictionary<string, string> columnTypes = GetColumnTypes(tableName);

            JArray table = JArray.Parse(File.ReadAllText(filePath));

            // La riga con quell'id; in una tabella senza colonna id, quella in quella posizione (la prima è 1)
            int position = columnTypes.ContainsKey("id") ? table.ToList().FindIndex(r => r["id"]?.ToString() == recordId.ToString()) : recordId - 1;
            if (position < 0 || position >= table.Count)
            {
                SendJsonResponse(response, new { success = false, message = "Record non trovato" }, 404);
                return;
            }

            JObject record = (JObject)table[position];

            foreach (var prop in updatedData.Properties())
            {
                string columnName = prop.Name;

                // Row ids are never changed by update.
                if (columnName == "id")
                {
                    continue; // Salta l'aggiornamento dell'ID
                }

                // Unlike insert, fields not in the schema are ignored and not stored.
                if (columnTypes.ContainsKey(columnName))
                {
                    string columnType = columnTypes[columnName];

                    if (columnType == "boolean")
                    {
                        record[columnName] = bool.Parse(prop.Value.ToString());
                    }
                    else if (columnType == "int")
                    {
                        record[columnName] = int.Parse(prop.Value.ToString());
                    }
                    else if (columnType == "unique")
                    {
                        string indexKey = $"{tableName}.{columnName}";
                        string value = prop.Value.ToString();
                        // The value is accepted when the row already holding it is this row,
                        // judged by the first position in its list.
                        if (_indexes.ContainsKey(indexKey) && _indexes[indexKey].ContainsKey(value) && _indexes[indexKey][value][0] != position)
                        {
                            SendJsonResponse(response, new { success = false, message = $"Valore duplicato per la colonna '{columnName}'" }, 400);
                            return;
                        }
                    }
                    else
                    {
                        // Autoincrement and string columns land here and are stored as text.
                        record[columnName] = prop.Value.ToString();
                    }
                    // aggiorna l'indice.
                    if (columnTypes.ContainsKey(columnName) && columnTypes[columnName] == "unique")
                    {
                        string indexKey = $"{tableName}.{columnName}";
                        string newValue = prop.Value.ToString();
                        // Read before the record is overwritten. Example: changing row 2 from "a"
                        // to "b" turns "a":[2] into no entry and adds "b":[2].
                        string oldValue = record[columnName].ToString();
                        _indexes[indexKey][oldValue].Remove(position);
                        if (_indexes[indexKey][oldValue].Count == 0)
                        {
                            _indexes[indexKey].Remove(oldValue);
                        }
                        if (!_indexes[indexKey].ContainsKey(newValue))
                        {
                            _indexes[indexKey].Add(newValue, new List<int>());
                        }
                        _indexes[indexKey][newValue].Add(position);
                        record[columnName] = prop.Value.ToString();
                    }
                }
            }

            // By now the password field holds the new plain value, since its schema type is
            // string, so it is hashed in place.
            if (tableName == "undb_system" && updatedData.ContainsKey("password"))
            {
                record["password"] = HashPassword(record["password"].ToString());
            }

            File.WriteAllText(filePath, table.ToString(Formatting.Indented));
            // Reloads the user map so login sees a changed name or hash.
            if (tableName == "undb_system")
            {
                LoadUsersFromDatabase();
            }
            SendJsonResponse(response, new { success = true }, statusCode: 200);
        }
        catch (Exception ex)
        {
            _columnTypes.Remove(request.QueryString["table"]); // al prossimo uso tipi, contatore e indici si rileggono dal file
            HandleException(response, ex);
            System.Console.WriteLine("Errore in HandleUpdateAsync: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes every row matching the where clause, rebuilds unique indexes, then rewrites the
    /// file. It has no try, so errors go to the dispatcher's 404; a missing where throws as soon as
    /// a row is tested.
    /// </summary>
    private async Task HandleDeleteAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        string tableName = request.QueryString["table"];
        string whereClause = request.QueryString["where"];
        string filePath = Path.Combine(DataDirectory, $"{tableName}.undb");

        if (!File.Exists(filePath))
        {
            SendNotFoundResponse(response);
            return;
        }

        JArray table = JArray.Parse(File.ReadAllText(filePath));

        table.RemoveAll(record => MatchesWhereClause(record, whereClause));

        // Ricostruisce gli indici 'unique' della tabella con le posizioni delle righe rimaste
        foreach (var column in GetColumnTypes(tableName).Where(c => c.Value == "unique"))
        {
            IndexColumn(tableName, column.Key, table);
        }

        File.WriteAllText(filePath, table.ToString(Formatting.Indented));
        // Reloads the user map so deleted accounts can no longer log in.
        if (tableName == "undb_system")
        {
            LoadUsersFromDatabase();
        }

        SendJsonResponse(response, new { success = true }, 200);
    }

    /// <summary>
    /// Returns matching rows, projected to the listed columns when columns is given. The response
    /// is a bare JSON array rather than the success wrapper the other actions use.
    /// </summary>
    private async Task HandleSelectAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        string tableName = request.QueryString["table"];
        string[] columns = request.QueryString["columns"]?.Split(',') ?? new string[0];
        string whereClause = request.QueryString["where"];
        string filePath = Path.Combine(DataDirectory, $"{tableName}.undb");

        if (!File.Exists(filePath))
        {
            SendNotFoundResponse(response);
            return;
        }

        JArray table = JArray.Parse(File.ReadAllText(filePath));
        JArray result = new JArray();

        foreach (JObject record in table)
        {
            // Without a where clause every row is returned.
            if (whereClause == null || MatchesWhereClause(record, whereClause))
            {
                JObject newRecord = new JObject();
                if (columns.Length == 0)
                {
                    // The whole stored row is returned when no columns are requested.
                    newRecord = record;
                }
                else
                {
                    foreach (string column in columns)
                    {
                        newRecord[column] = record[column];
                    }
                }
                result.Add(newRecord);
            }
        }

        SendJsonResponse(response, result, statusCode: 200);
    }

    /// <summary>
    /// Accepts exactly one "column=value" pair with spaces trimmed, and compares it with the text
    /// form of the stored value. Example: "age = 30" matches both 30 and "30". A stored boolean
    /// true reads as "True", so "active=true" does not match it. A value containing "=" throws
    /// ArgumentException.
    /// </summary>
    private bool MatchesWhereClause(JToken record, string whereClause)
    {
        string[] parts = whereClause.Split('=');
        if (parts.Length != 2)
        {
            throw new ArgumentException("Clausola WHERE non valida");
        }

        string columnName = parts[0].Trim();
        string value = parts[1].Trim();

        JToken columnValue = record[columnName];
        // Rows without the column never match.
        if (columnValue == null)
        {
            return false;
        }

        return columnValue.ToString() == value;
    }

    /// <summary>
    /// Needs "Bearer " with that exact case and one space, then checks the signature with this
    /// run's key, the issuer, the audience and the lifetime. With zero clock skew, a token fails
    /// the moment its hour is up.
    /// </summary>
    private bool IsAuthenticated(HttpListenerRequest request)
    {
        System.Console.WriteLine("verifica del token.");
        string authHeader = request.Headers["Authorization"];
        if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
        {
            return false;
        }

        string token = authHeader.Substring("Bearer ".Length).Trim();
        var tokenHandler = new JwtSecurityTokenHandler();

        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(_jwtKey),
            ValidateIssuer = true,
            ValidIssuer = "UnderDB",
            ValidateAudience = true,
            ValidAudience = "UNDSQL",
            ValidateLifetime = true,
            ClockSkew = TimeSpan.Zero
        };

        try
        {
            tokenHandler.ValidateToken(token, validationParameters, out _);
            return true;
        }
        catch (SecurityTokenException)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Plain-text 401 that closes both the stream and the response.
    /// </summary>
    private void SendUnauthorizedResponse(HttpListenerResponse response)
    {
        response.StatusCode = 401;
        byte[] buffer = Encoding.UTF8.GetBytes("Accesso vietato, ritenta forse puoi farcela....");

        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.OutputStream.Close();
        response.Close();
    }

    /// <summary>
    /// Plain-text 404 used for unknown actions, missing tables in delete and select, and any
    /// exception reaching the dispatcher.
    /// </summary>
    private void SendNotFoundResponse(HttpListenerResponse response)
    {
        response.StatusCode = 404;
        byte[] buffer = Encoding.UTF8.GetBytes("Errore di caricamento ... .. . .. . .");

        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.OutputStream.Close();
        response.Close();
    }

    /// <summary>
    /// Serializes the object as indented JSON and closes the output stream after writing.
    /// </summary>
    private void SendJsonResponse(HttpListenerResponse response, object data, int statusCode = 200)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        

        string jsonString = JsonConvert.SerializeObject(data, Formatting.Indented);
        byte[] buffer = Encoding.UTF8.GetBytes(jsonString);

        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.OutputStream.Close();
    }

    /// <summary>
    /// Clients see only a generic message with 500, except TableNotFoundException, which gives 404
    /// with its own message; the full exception text is printed to the console.
    /// </summary>
    private void HandleException(HttpListenerResponse response, Exception ex)
    {
        int statusCode = 500; // Default
        string message = "Errore interno del server.";

        if (ex is UndbException undbException) // Se la eccezione è nostra
        {
            if (undbException is TableNotFoundException)
            {
                statusCode = 404;
                message = undbException.Message;
            }
        }

        System.Console.WriteLine("Errore: " + ex.Message);
        SendJsonResponse(response, new { success = false, message = message }, statusCode);
    }
}

/// <summary>
/// Common base that HandleException checks to tell these exceptions apart from others.
/// </summary>
public class UndbException : Exception
{
    public UndbException(string message) : base(message) { }
    public UndbException(string message, Exception innerException) : base(message, innerException) { }
}

public class TableNotFoundException : UndbException
{
    /// <summary>
    /// Prints its message when constructed, whether or not it is thrown.
    /// </summary>
    public TableNotFoundException(string tableName) : base($"Tabella '{tableName}' non trovata.") {
        System.Console.WriteLine(Message);
    }
}

public class InvalidColumnTypeException : UndbException
{
    public InvalidColumnTypeException(string columnType) : base($"Tipo di colonna non valido: {columnType}") {
        System.Console.WriteLine(Message);
    }
}

public class DuplicateValueException : UndbException
{
    public DuplicateValueException(string columnName) : base($"Valore duplicato per la colonna '{columnName}'") {
        System.Console.WriteLine(Message);
    }
}

/// <summary>
/// Supplies the RemoveAll used by the delete handler.
/// </summary>
public static class JArrayExtensions
{
    /// <summary>
    /// Collects matches first and removes them afterwards, so the array is not changed while it is
    /// being enumerated.
    /// </summary>
    public static void RemoveAll(this JArray array, Func<JToken, bool> match)
    {
        List<JToken> toRemove = new List<JToken>();
        foreach (var item in array)
        {
            if (match(item))
            {
                toRemove.Add(item);
            }
        }

        foreach (var item in toRemove)
        {
            array.Remove(item);
        }
    }
}
