/*
 * Integration tests that send HTTP requests to the server started through ServerFactory, with
 * robots from TestRobot.Start; each test instance has its own factory, user database, client and
 * robots. Every request goes through Send, which asserts the status code and turns the body into a
 * JsonElement, so a helper call both checks and returns a response. Most tests call SignIn first,
 * because writes need a logged-in user who has set a password, and then build robots, positions
 * and routes through the API with AddRobot, Teach and AddRoute. The client from
 * WebApplicationFactory keeps the session cookies between requests, so a login applies to the
 * requests that follow it. Dispose deletes the robots through the server's core before disposing
 * the robots, the client and the factory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NcRoboDirector2.Core;
using Xunit;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The server's REST jobs over HTTP, through the real start, against stand-in arms.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Password set by SignIn; the server refuses an empty password and "short".
        /// </summary>
        private const string Password = "Secret-123!";
        private static readonly double[] Home = { 0, -1.57, 1.57, -1.57, -1.57, 0 };
        private static readonly double[] Other = { 0.6, -1.4, 1.4, -1.4, -1.4, 0.6 };

        /// <summary>
        /// One factory per test instance, so each test gets its own user database, which starts
        /// with an admin user who has no password.
        /// </summary>
        private readonly ServerFactory m_Factory = new ServerFactory();
        private readonly HttpClient m_Client;
        private readonly List<UrRobotStandIn.UrRobotStandIn> m_Robots = new List<UrRobotStandIn.UrRobotStandIn>();

        public ServerTests()
        {
            // Creating the client starts the server.
            m_Client = m_Factory.CreateClient();
        }

        public void Dispose()
        {
            // Robots are deleted through the core taken from the server's service container, not
            // over HTTP, so cleanup needs no signed-in user.
            var core = m_Factory.Services.GetRequiredService<IRoboDirectorCore>();
            foreach (int id in core.GetRobotIDs())
            {
                core.RobotDelete(id).Wait();
            }
            m_Robots.ForEach(robot => robot.Dispose());
            m_Client.Dispose();
            m_Factory.Dispose();
        }

        #region helpers

        /// <summary>
        /// Every request goes through here; a wrong status fails the test with the method, URL,
        /// code and body in the message. The body comes back as a JSON string element for
        /// text/plain, as a default element (ValueKind Undefined) when empty, or otherwise as the
        /// parsed root.
        /// </summary>
        private async Task<JsonElement> Send(HttpMethod method, string url, object body, HttpStatusCode expected)
        {
            using var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }
            using HttpResponseMessage response = await m_Client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == expected, $"{method} {url}: {(int)response.StatusCode} {text}");
            // A string result comes as text/plain.
            if (response.Content.Headers.ContentType?.MediaType == "text/plain")
            {
                // Wraps the plain text in a JSON string, so callers read every result as a
                // JsonElement.
                return JsonSerializer.SerializeToElement(text);
            }
            // Clone gives an element that does not depend on the parsed document.
            return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
        }

        private Task<JsonElement> Get(string url, HttpStatusCode expected = HttpStatusCode.OK) => Send(HttpMethod.Get, url, null, expected);

        private Task<JsonElement> Post(string url, object body = null, HttpStatusCode expected = HttpStatusCode.OK) => Send(HttpMethod.Post, url, body, expected);

        private Task<JsonElement> Put(string url, object body, HttpStatusCode expected = HttpStatusCode.OK) => Send(HttpMethod.Put, url, body, expected);

        private Task<JsonElement> Patch(string url, object body, HttpStatusCode expected = HttpStatusCode.OK) => Send(HttpMethod.Patch, url, body, expected);

        /// <summary>
        /// Delete always expects 200, and some routes return the updated parent in the body.
        /// </summary>
        private Task<JsonElement> Delete(string url) => Send(HttpMethod.Delete, url, null, HttpStatusCode.OK);

        /// <summary>
        /// Reads the "id" property as an integer and throws when it is missing.
        /// </summary>
        private static int ID(JsonElement model) => model.GetProperty("id").GetInt32();

        private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(item => item.GetString()).ToArray();

        /// <summary>
        /// Polls the URL every 20 ms and fails after 10 seconds; each poll also asserts a 200
        /// answer.
        /// </summary>
        private async Task WaitFor(string url, Func<JsonElement, bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition(await Get(url)))
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "No such answer from " + url + " in time.");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Admin can log in without a password while none is set; setting one gives the
        /// AuthorizedUser role that writes require.
        /// </summary>
        private async Task SignIn()
        {
            await Post("/api/user/login", new { userName = "admin" });
            await Post("/api/user/changePassword", new { currentPassword = "", newPassword = Password });
        }

        private async Task<int> AddRobot(bool connect)
        {
            var robot = TestRobot.Start();
            m_Robots.Add(robot);
            // The robot is registered only by host name and must answer 201 Created.
            int id = ID(await Post("/api/robots", new { hostName = robot.HostName }, HttpStatusCode.Created));
            if (connect)
            {
                await Post($"/api/robots/{id}/connect");
                // The connection status comes back as plain text, so it is read as a string.
                await WaitFor($"/api/robots/{id}/connectionstatus", status => status.GetString() == "CONNECTED");
            }
            return id;
        }

        private async Task<int> Teach(int robotID, double[] joints, string name = "p")
        {
            // The tool coordinates are an empty object; only the joints are given.
            var position = new { name, coordinates = new { tcpCoordinates = new { }, jointSpaceCoordinates = joints } };
            return ID(await Post($"/api/robots/{robotID}/positions", position, HttpStatusCode.Created));
        }

        /// <summary>
        /// Creates route "r" and appends the positions in order with keys 0, 1 and so on; with no
        /// IDs the route stays empty.
        /// </summary>
        private async Task<int> AddRoute(int robotID, params int[] positionIDs)
        {
            int route = ID(await Post($"/api/robots/{robotID}/routes", new { name = "r" }, HttpStatusCode.Created));
            for (int key = 0; key < positionIDs.Length; key++)
            {
                await Post($"/api/robots/{robotID}/routes/{route}/nodes", new { positionID = positionIDs[key], key });
            }
            return route;
        }

        /// <summary>
        /// Records only the "NcRoboDirector2.UI" logger category, each entry as the level and the
        /// formatted message, and hands every other category a logger that discards everything.
        /// </summary>
        private class LogRecorder : ILoggerProvider, ILogger
        {
            public List<string> Lines { get; } = new List<string>();

            public ILogger CreateLogger(string categoryName) => categoryName == "NcRoboDirector2.UI" ? this : NullLogger.Instance;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Log calls can come from several threads, so the list is locked.
                lock (Lines) Lines.Add(logLevel + " " + formatter(state, exception));
            }

            public bool IsEnabled(LogLevel logLevel) => true;

            public IDisposable BeginScope<TState>(TState state) => null;

            public void Dispose()
            {
            }
        }

        #endregion helpers

        [Fact]
        public async Task UserSignsInWithoutPasswordSetsItAndSignsOut()
        {
            // hasPassword gives true for admin before a password is set and false after, as
            // checked further down; an unknown user name gives 400.
            Assert.True((await Get("/api/user/hasPassword?username=admin")).GetBoolean());
            await Get("/api/user/hasPassword?username=nobody", HttpStatusCode.BadRequest);
            Assert.False((await Get("/api/user/isRemoteLocked")).GetBoolean());

            using (HttpResponseMessage login = await m_Client.PostAsJsonAsync("/api/user/login", new { userName = "admin" }))
            {
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
                // The session expiry header lies more than 29 minutes ahead at login.
                Assert.True(DateTimeOffset.Parse(login.Headers.GetValues("Session-Expires-Utc").Single()) > DateTimeOffset.UtcNow.AddMinutes(29));
            }
            // A passwordless login comes with no roles.
            Assert.Empty(Strings(await Get("/api/user/roles")));
            await Post("/api/user/changePassword", new { currentPassword = "", newPassword = "" }, HttpStatusCode.BadRequest);
            await Post("/api/user/changePassword", new { currentPassword = "", newPassword = "short" }, HttpStatusCode.BadRequest);

            // Setting a valid password answers with the user's roles.
            Assert.Equal(new[] { "AuthorizedUser" }, Strings(await Post("/api/user/changePassword", new { currentPassword = "", newPassword = Password })));
            Assert.Equal(new[] { "AuthorizedUser" }, Strings(await Get("/api/user/roles")));
            Assert.False((await Get("/api/user/hasPassword?username=admin")).GetBoolean());
            // Creating a region, refused before the password was set, now succeeds.
            await Post("/api/regions", new { name = "r" }, HttpStatusCode.Created);

            // After logout the roles call is 401, the empty password no longer works, and only the
            // new one logs in.
            await Post("/api/user/logout");
            await Get("/api/user/roles", HttpStatusCode.Unauthorized);
            await Post("/api/user/login", new { userName = "admin", password = "" }, HttpStatusCode.Unauthorized);
            Assert.Equal(new[] { "AuthorizedUser" }, Strings(await Post("/api/user/login", new { userName = "admin", password = Password })));
        }

        [Fact]
        public async Task RestartKeepsTheUsersAndTheirPasswords()
        {
            await SignIn();

            // A derived factory with no changes starts a second server with the same settings, and
            // so with the same database file; the new password has to survive it.
            using var restarted = m_Factory.WithWebHostBuilder(builder => { });
            using HttpClient client = restarted.CreateClient();

            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/user/login", new { userName = "admin", password = "" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/user/login", new { userName = "admin", password = Password })).StatusCode);
        }

        [Fact]
        public async Task AccessNeedsSignInAndThenTheChangedPassword()
        {
            // Without a login, writes, roles and the event hub's negotiation are all 401, while
            // reading the regions still answers with an array.
            await Post("/api/regions", new { name = "r" }, HttpStatusCode.Unauthorized);
            await Get("/api/user/roles", HttpStatusCode.Unauthorized);
            await Post("/hubs/userevents/negotiate?negotiateVersion=1", null, HttpStatusCode.Unauthorized);
            Assert.Equal(JsonValueKind.Array, (await Get("/api/regions")).ValueKind);

            await Post("/api/user/login", new { userName = "admin" });

            // Logged in without a password, writes are 403 while the hub negotiation is allowed.
            await Post("/api/regions", new { name = "r" }, HttpStatusCode.Forbidden);
            await Post("/hubs/userevents/negotiate?negotiateVersion=1");
        }

        [Fact]
        public async Task LoggingWritesOneLineAMessage()
        {
            var recorder = new LogRecorder();
            // A second server whose logging also feeds the recorder.
            using var factory = m_Factory.WithWebHostBuilder(builder => builder.ConfigureLogging(logging => logging.AddProvider(recorder)));
            using HttpClient client = factory.CreateClient();

            // The message holds braces and a CR LF pair.
            var response = await client.PostAsJsonAsync("/api/logging", new { logLevel = (int)LogLevel.Warning, message = "{a}\r\nb" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The verbatim string expects "{a}" kept as written and CR LF written as the four
            // characters \r\n, so one message gives one line.
            Assert.Equal(new[] { @"Warning {a}\r\nb" }, recorder.Lines);
        }

        [Fact]
        public async Task RegionsAreCreatedRenamedAndDeleted()
        {
            await SignIn();

            JsonElement created = await Post("/api/regions", new { name = "Left" }, HttpStatusCode.Created);
            int id = ID(created);
            // A new region is held by no robot, so robotID is null.
            Assert.Equal(JsonValueKind.Null, created.GetProperty("robotID").ValueKind);
            // The body's ID matches the URL's; a different ID is refused, as InvalidRequestsAre400
            // checks.
            Assert.Equal("Right", (await Patch($"/api/regions/{id}", new { id, name = "Right" })).GetProperty("name").GetString());
            Assert.Equal("Right", (await Get($"/api/regions/{id}")).GetProperty("name").GetString());
            Assert.Equal(new[] { id }, (await Get("/api/regions")).EnumerateArray().Select(ID));

            await Delete($"/api/regions/{id}");
            Assert.Empty((await Get("/api/regions")).EnumerateArray());
        }

        [Fact]
        public async Task RobotIsCreatedDescribedConnectedAndDeleted()
        {
            await SignIn();
            int id = await AddRobot(connect: false);
            string host = m_Robots[0].HostName;

            JsonElement robot = await Get($"/api/robots/{id}");
            // An unconnected robot reports NOT_CONNECTED and no location.
            Assert.Equal("NOT_CONNECTED", robot.GetProperty("connectionStatus").GetString());
            Assert.Equal(JsonValueKind.Null, robot.GetProperty("location").ValueKind);
            Assert.Equal(host, (await Get($"/api/robots/{id}/connection")).GetProperty("hostName").GetString());
            Assert.Equal(6, (await Get($"/api/robots/{id}/properties")).GetProperty("jointNames").GetArrayLength());
            // A second robot with a host name already in use is refused with 400.
            await Post("/api/robots", new { hostName = host }, HttpStatusCode.BadRequest);

            await Post($"/api/robots/{id}/description", new { description = "Cell 1" });
            Assert.Equal("Cell 1", (await Get($"/api/robots/{id}/description")).GetProperty("description").GetString());

            int home = await Teach(id, Home);
            await Post($"/api/robots/{id}/connect");
            // Waits until the robot is connected and its location names a position.
            await WaitFor($"/api/robots/{id}", model => model.GetProperty("connectionStatus").GetString() == "CONNECTED"
                && model.GetProperty("location").GetProperty("position").ValueKind != JsonValueKind.Null);
            robot = await Get($"/api/robots/{id}");
            // The location is the position taught at Home before connecting.
            Assert.Equal(home, ID(robot.GetProperty("location").GetProperty("position")));
            Assert.Equal(6, robot.GetProperty("status").GetProperty("joints").GetArrayLength());
            Assert.Equal(new[] { id }, (await Get("/api/robots")).EnumerateArray().Select(ID));

            await Delete($"/api/robots/{id}");
            Assert.Empty((await Get("/api/robots")).EnumerateArray());
        }

        [Fact]
        public async Task PositionsAreCreatedUpdatedRenumberedAndDeleted()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            string url = $"/api/robots/{robot}/positions";
            int safety = await Teach(robot, Home, "Safety");

            // The tool coordinates give only x and zRot; the created position returns them along
            // with its safety position.
            var position = new { name = "Pick", type = 2, safetyPositionID = safety, coordinates = new { tcpCoordinates = new { x = 0.4, zRot = 1.0 }, jointSpaceCoordinates = Other } };
            JsonElement created = await Post(url, position, HttpStatusCode.Created);
            int id = ID(created);
            Assert.Equal(safety, created.GetProperty("safetyPositionID").GetInt32());
            Assert.Equal(1.0, created.GetProperty("coordinates").GetProperty("tcpCoordinates").GetProperty("zRot").GetDouble());
            Assert.Equal(Other, created.GetProperty("coordinates").GetProperty("jointSpaceCoordinates").EnumerateArray().Select(joint => joint.GetDouble()));

            // Updating without an id keeps the position's ID.
            JsonElement updated = await Patch($"{url}/{id}", new { name = "Place", type = 4, coordinates = position.coordinates });
            Assert.Equal("Place", updated.GetProperty("name").GetString());
            Assert.Equal(4, updated.GetProperty("type").GetInt32());
            Assert.Equal(id, ID(updated));
            // An id in the body that differs from the URL renumbers the position to 7.
            updated = await Patch($"{url}/{id}", new { id = 7, name = "Place", coordinates = position.coordinates });
            Assert.Equal(7, ID(updated));
            // Sorted, because the list order is not relied on.
            Assert.Equal(new[] { safety, 7 }, (await Get(url)).EnumerateArray().Select(ID).OrderBy(x => x));

            await Delete($"{url}/7");
            Assert.Equal(new[] { safety }, (await Get(url)).EnumerateArray().Select(ID));
        }

        [Fact]
        public async Task GroupsAreCreatedUpdatedAndDeleted()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            string url = $"/api/robots/{robot}/groups";

            // The id in a create body is ignored, and the server assigns its own.
            int id = ID(await Post(url, new { id = 42, name = "Tools" }, HttpStatusCode.Created));
            Assert.NotEqual(42, id);
            // A PUT without an id in the body keeps the group's ID.
            JsonElement updated = await Put($"{url}/{id}", new { name = "Parts", description = "d" });
            Assert.Equal(id, ID(updated));
            Assert.Equal("Parts", (await Get($"{url}/{id}")).GetProperty("name").GetString());
            Assert.Equal("d", (await Get(url))[0].GetProperty("description").GetString());

            await Delete($"{url}/{id}");
            Assert.Empty((await Get(url)).EnumerateArray());
        }

        [Fact]
        public async Task RoutesAreCreatedRenumberedDuplicatedAndDeleted()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            string url = $"/api/robots/{robot}/routes";
            int route = await AddRoute(robot, await Teach(robot, Home));

            // The patch renumbers the route to 9 and renames it in the same call.
            JsonElement updated = await Patch($"{url}/{route}", new { id = 9, name = "Main", description = "d" });
            Assert.Equal(9, ID(updated));
            Assert.Equal("Main", updated.GetProperty("name").GetString());
            // A duplicate gets a new ID and copies the single node.
            JsonElement copy = await Post($"{url}/9/duplicate", null, HttpStatusCode.Created);
            Assert.NotEqual(9, ID(copy));
            Assert.Equal(1, copy.GetProperty("nodes").GetArrayLength());

            await Delete($"{url}/9");
            Assert.Equal(new[] { ID(copy) }, (await Get(url)).EnumerateArray().Select(ID));
        }

        [Fact]
        public async Task RouteNodesAreAddedUpdatedPutInRegionsAndRemoved()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            int home = await Teach(robot, Home), other = await Teach(robot, Other);
            int left = ID(await Post("/api/regions", new { name = "Left" }, HttpStatusCode.Created));
            int right = ID(await Post("/api/regions", new { name = "Right" }, HttpStatusCode.Created));
            int routeID = await AddRoute(robot);
            string url = $"/api/robots/{robot}/routes/{routeID}";
            // Region IDs of the route node with the given key.
            int[] RegionsOf(JsonElement route, int key) => route.GetProperty("nodes")[key].GetProperty("regions").EnumerateArray().Select(ID).ToArray();

            JsonElement node = await Post($"{url}/nodes", new { positionID = home, key = 0 });
            Assert.Equal(home, ID(node.GetProperty("position")));
            // Inserting at key 0 pushes home to key 1; the node answered is the inserted one.
            node = await Post($"{url}/nodes", new { positionID = other, key = 0, path = new { movementType = 1, speed = 0.2 } });
            Assert.Equal(0, node.GetProperty("key").GetInt32());
            Assert.Equal(0.2, node.GetProperty("path").GetProperty("speed").GetDouble());
            // Updates the path of the node now at key 1, which holds home.
            await Patch($"{url}/nodes/1", new { key = 1, path = new { movementType = 1, speed = 0.3 } });
            JsonElement path = (await Get(url)).GetProperty("nodes")[1].GetProperty("path");
            Assert.Equal(0.3, path.GetProperty("speed").GetDouble());
            Assert.Equal(1, path.GetProperty("movementType").GetInt32());

            // Both nodes are put in left, and the whole route comes back.
            JsonElement route = await Put($"{url}/nodes/regions", new { regionId = left, routeNodeKeys = new[] { 0, 1 } });
            Assert.Equal(new[] { left }, RegionsOf(route, 1));
            // Node 0 holds both regions; putting it in one of them keeps that one.
            await m_Factory.Services.GetRequiredService<IRoboDirectorCore>().AssignRegionToRouteNodes(right, robot, routeID, new[] { 0 });
            route = await Put($"{url}/nodes/regions", new { regionId = right, routeNodeKeys = new[] { 0 } });
            Assert.Equal(new[] { right }, RegionsOf(route, 0));
            // A null region clears node 1's regions and leaves node 0 as it was.
            route = await Put($"{url}/nodes/regions", new { regionId = (int?)null, routeNodeKeys = new[] { 1 } });
            Assert.Empty(RegionsOf(route, 1));
            Assert.Equal(new[] { right }, RegionsOf(route, 0));

            // Deleting node 0, which holds other, leaves only home.
            route = await Delete($"{url}/nodes/0");
            Assert.Equal(home, ID(route.GetProperty("nodes").EnumerateArray().Single().GetProperty("position")));
        }

        [Fact]
        public async Task RobotMovesToAPositionAndToARouteNode()
        {
            await SignIn();
            int robot = await AddRobot(connect: true);
            int home = await Teach(robot, Home), other = await Teach(robot, Other);
            int route = await AddRoute(robot, home, other);
            string location = $"/api/robots/{robot}/location";
            // The execution status is the integer value of UserTaskStatus.
            Func<JsonElement, bool> finished = status => status.GetInt32() != (int)UserTaskStatus.Running;

            // 202 Accepted: the move runs after the answer, so its end is polled.
            await Post($"/api/robots/{robot}/move", new { positionID = other }, HttpStatusCode.Accepted);
            await WaitFor($"/api/robots/{robot}/executionstatus", finished);
            Assert.Equal((int)UserTaskStatus.Finished, (await Get($"/api/robots/{robot}/executionstatus")).GetInt32());
            await WaitFor(location, model => model.GetProperty("position").ValueKind != JsonValueKind.Null && ID(model.GetProperty("position")) == other);

            // A move to a route node answers 200, and its end is polled the same way.
            await Post($"/api/robots/{robot}/routes/{route}/nodes/0/move", new { directly = true, useSafetyPositions = false });
            await WaitFor($"/api/robots/{robot}/executionstatus", finished);
            Assert.Equal((int)UserTaskStatus.Finished, (await Get($"/api/robots/{robot}/executionstatus")).GetInt32());
            // The location names the route node only once the robot has arrived.
            await WaitFor(location, model => model.GetProperty("routeNodeKey").ValueKind != JsonValueKind.Null);
            JsonElement reached = await Get(location);
            Assert.Equal(home, ID(reached.GetProperty("position")));
            Assert.Equal(route, reached.GetProperty("routeID").GetInt32());
            Assert.Equal(0, reached.GetProperty("routeNodeKey").GetInt32());
        }

        [Fact]
        public async Task RobotSettingsRoundTripAndTheIntercomNeedsALicence()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            string url = $"/api/robots/{robot}/settings";
            var movement = new { useOffset = true, toolOffset = new[] { 0, 0, 0.1, 0, 0, 0.5 }, useToolSpaceCoordinates = true, defaultSpeedLinear = 0.2, defaultSpeedRad = 0.5, defaultAccelerationLinear = 0.8, defaultAccelerationRad = 1.2 };
            // The answer is compared as raw text, so the server has to echo the same property
            // names, order and number format as this serialization.
            string expected = JsonSerializer.Serialize(movement);

            Assert.Equal(expected, (await Put($"{url}/movement", movement)).GetRawText());
            Assert.Equal(expected, (await Get($"{url}/movement")).GetRawText());
            Assert.Equal(5000, (await Put($"{url}/intercom", new { serverName = "cell", port = 5000 })).GetProperty("port").GetInt32());
            Assert.Equal("cell", (await Get($"{url}/intercom")).GetProperty("serverName").GetString());

            // Starting the intercom is refused with 400 and InvalidLicenseException, while
            // stopping it still succeeds and the status shows no connection and no clients.
            JsonElement refused = await Post($"{url}/intercomstart", null, HttpStatusCode.BadRequest);
            Assert.Equal(nameof(InvalidLicenseException), refused.GetProperty("exceptionType").GetString());
            await Post($"{url}/intercomstop");
            Assert.False((await Get($"{url}/intercomconnectionstatus")).GetBoolean());
            Assert.Equal(0, (await Get($"{url}/intercomclientcount")).GetInt32());
            Assert.Empty((await Get($"{url}/intercomclients")).EnumerateArray());
        }

        [Fact]
        public async Task MissingItemsAre404WithTheirID()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);

            // A missing item gives 404 with a message naming its type and the ID asked for.
            Assert.Equal("Robot with ID=99 does not exist!", (await Get("/api/robots/99", HttpStatusCode.NotFound)).GetProperty("message").GetString());
            Assert.Equal("Position with ID=99 does not exist!", (await Get($"/api/robots/{robot}/positions/99", HttpStatusCode.NotFound)).GetProperty("message").GetString());
            Assert.Equal("Group with ID=99 does not exist!", (await Get($"/api/robots/{robot}/groups/99", HttpStatusCode.NotFound)).GetProperty("message").GetString());
            Assert.Equal("Region with ID=99 does not exist!", (await Get("/api/regions/99", HttpStatusCode.NotFound)).GetProperty("message").GetString());
        }

        [Fact]
        public async Task InvalidRequestsAre400()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            int home = await Teach(robot, Home);
            string route = $"/api/robots/{robot}/routes/{await AddRoute(robot, home)}";
            int region = ID(await Post("/api/regions", new { name = "r" }, HttpStatusCode.Created));

            // A position set as its own safety position is refused with 400 and ArgumentException.
            JsonElement error = await Patch($"/api/robots/{robot}/positions/{home}", new { name = "p", safetyPositionID = home }, HttpStatusCode.BadRequest);
            Assert.Equal(nameof(ArgumentException), error.GetProperty("exceptionType").GetString());
            // An unknown region ID gives 400 here, not 404.
            error = await Put($"{route}/nodes/regions", new { regionId = region + 1, routeNodeKeys = new[] { 0 } }, HttpStatusCode.BadRequest);
            Assert.Equal(nameof(ArgumentException), error.GetProperty("exceptionType").GetString());
            // A node update with key 1 in the body, on a route whose only node has key 0, is
            // refused.
            await Patch($"{route}/nodes/0", new { key = 1, path = new { speed = 0.3 } }, HttpStatusCode.BadRequest);

            // Unlike groups, a region create with an id in the body is refused.
            await Post("/api/regions", new { id = 5, name = "x" }, HttpStatusCode.BadRequest);
            // An update whose id differs from the URL's is refused and leaves the name unchanged.
            await Patch($"/api/regions/{region}", new { id = region + 1, name = "x" }, HttpStatusCode.BadRequest);
            Assert.Equal("r", (await Get($"/api/regions/{region}")).GetProperty("name").GetString());
        }

        [Fact]
        public async Task RobotOperationsAre405WhenNotConnected()
        {
            await SignIn();
            int robot = await AddRobot(connect: false);
            int home = await Teach(robot, Home);
            int route = await AddRoute(robot, home);

            // Robot operations on an unconnected robot are 405, with RobotNotConnectedException
            // named in the body.
            await Post($"/api/robots/{robot}/start", null, HttpStatusCode.MethodNotAllowed);
            await Post($"/api/robots/{robot}/move", new { positionID = home }, HttpStatusCode.MethodNotAllowed);
            JsonElement error = await Post($"/api/robots/{robot}/routes/{route}/nodes/0/move", new { directly = true, useSafetyPositions = false }, HttpStatusCode.MethodNotAllowed);
            Assert.Equal(nameof(RobotNotConnectedException), error.GetProperty("exceptionType").GetString());
        }
    }
}
