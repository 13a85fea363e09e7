// Stand-in for the AppFabric CAT transient fault handling library: a retry policy, the SQL Azure
// transient error strategy and a SQL connection whose opening and commands are retried by them.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace Microsoft.AppFabricCAT.Samples.Azure.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public class RetryPolicy<T> where T : ITransientErrorDetectionStrategy, new()
    {
        readonly int retryCount;
        readonly TimeSpan retryInterval;
        readonly T errorDetectionStrategy = new T();

        public RetryPolicy(int retryCount, TimeSpan retryInterval)
        {
            this.retryCount = retryCount;
            this.retryInterval = retryInterval;
        }

        public TResult ExecuteAction<TResult>(Func<TResult> action)
        {
            for (int retry = 0; ; retry++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (retry < retryCount && errorDetectionStrategy.IsTransient(ex))
                {
                    Thread.Sleep(retryInterval);
                }
            }
        }
    }
}

namespace Microsoft.AppFabricCAT.Samples.Azure.TransientFaultHandling.SqlAzure
{
    public class SqlAzureTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        // Throttling, busy or moving databases and dropped connections, as SQL Azure reports them.
        static readonly int[] TransientErrorNumbers = { 20, 64, 233, 10053, 10054, 10060, 10928, 10929, 40143, 40197, 40501, 40613 };

        public bool IsTransient(Exception ex)
        {
            SqlException sqlException = ex as SqlException;
            return sqlException != null && sqlException.Errors.Cast<SqlError>().Any(e => TransientErrorNumbers.Contains(e.Number));
        }
    }

    public class ReliableSqlConnection : IDisposable
    {
        readonly SqlConnection connection;
        readonly RetryPolicy<SqlAzureTransientErrorDetectionStrategy> connectionRetryPolicy;

        public ReliableSqlConnection(string connectionString, RetryPolicy<SqlAzureTransientErrorDetectionStrategy> connectionRetryPolicy)
        {
            connection = new SqlConnection(connectionString);
            this.connectionRetryPolicy = connectionRetryPolicy;
        }

        public void Open()
        {
            connectionRetryPolicy.ExecuteAction(() => { connection.Open(); return true; });
        }

        public SqlCommand CreateCommand()
        {
            return connection.CreateCommand();
        }

        public int ExecuteCommand(SqlCommand command, RetryPolicy<SqlAzureTransientErrorDetectionStrategy> commandRetryPolicy)
        {
            return commandRetryPolicy.ExecuteAction(() =>
            {
                // A transient error may have closed the connection: it is opened again before the retry.
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                return command.ExecuteNonQuery();
            });
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
