// Stand-in for the Apache IoTDB client library (not served): the session pool the IoTDB store (021) calls, called
// members only, written from the callers; it talks to the IoTDBStandInServer registered for its host and port.
using Apache.IoTDB.DataStructure;

namespace Apache.IoTDB
{
    public class SessionPool : IDisposable
    {
        readonly string host, username, password;
        readonly int port;
        IoTDBStandInServer? server;

        SessionPool(string host, int port, string username, string password)
        {
            this.host = host; this.port = port; this.username = username; this.password = password;
        }

        public class Builder
        {
            string host = "localhost", username = "root", password = "root";
            int port = 6667;

            public Builder SetHost(string host) { this.host = host; return this; }
            public Builder SetPort(int port) { this.port = port; return this; }
            public Builder SetUsername(string username) { this.username = username; return this; }
            public Builder SetPassword(string password) { this.password = password; return this; }
            /// <summary>Sessions and fetch size only tune a real server's connections; the stand-in keeps one.</summary>
            public Builder SetPoolSize(int poolSize) => this;
            public Builder SetFetchSize(int fetchSize) => this;
            public SessionPool Build() => new(host, port, username, password);
        }

        /// <summary>Throws when no server is registered for host:port or the user or password is wrong.</summary>
        public Task Open(bool enableRpcCompression, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            server = IoTDBStandInServer.Connect(host, port, username, password);
            return Task.CompletedTask;
        }

        public bool IsOpen() => server != null;

        IoTDBStandInServer Server => server is { Running: true } s ? s
            : throw new InvalidOperationException(server == null ? "SessionPool is not open." : $"Connection lost to IoTDB at {host}:{port}.");

        public Task<int> InsertTabletAsync(Tablet tablet) => Task.FromResult(Server.Insert(tablet));

        public Task<SessionDataSet> ExecuteQueryStatementAsync(string sql) => Task.FromResult(Server.Query(sql));

        public Task<SessionDataSet> ExecuteQueryStatementAsync(string sql, long timeoutInMs) => Task.FromResult(Server.Query(sql));

        public Task<SessionDataSet> ExecuteStatementAsync(string sql, long timeoutInMs) => Task.FromResult(Server.Statement(sql));

        public Task<SessionDataSet> ExecuteRawDataQuery(List<string> paths, long startTime, long endTime)
            => Task.FromResult(Server.RawData(paths, startTime, endTime));

        public Task<int> DeleteTimeSeriesAsync(List<string> pathList) => Task.FromResult(Server.DeleteSeries(pathList));

        public Task<int> DeleteTimeSeriesAsync(string path) => Task.FromResult(Server.DeleteSeries(new[] { path }));

        public Task<int> DeleteDataAsync(List<string> paths, long startTime, long endTime) => Task.FromResult(Server.DeleteData(paths, startTime, endTime));

        public Task<int> DeleteDatabaseAsync(string database) => Task.FromResult(Server.DeleteDatabase(database));

        public Task Close()
        {
            server = null;
            return Task.CompletedTask;
        }

        public void Dispose() => server = null;
    }
}
