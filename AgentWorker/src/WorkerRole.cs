/*
 * Runs as an Azure worker role that loops forever. On each pass it calls the CleanUp store
 * function. Once the UTC time is past 03:00, it reads every row of vwJobsToExecutes and, for each
 * row, registers a start, runs the job's stored procedure and then records completion. StartJob
 * and CleanUp go through the Entities context, while ExecuteJob and StopJob open SqlConnections
 * directly, with StopJob retrying transient faults.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Threading;
using AgentWorker.Model;
using Microsoft.AppFabricCAT.Samples.Azure.TransientFaultHandling;
using Microsoft.AppFabricCAT.Samples.Azure.TransientFaultHandling.SqlAzure;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace AgentWorker
{
    public class WorkerRole : RoleEntryPoint
    {
        public override void Run()
        {
            Trace.WriteLine("AgentWorker entry point called", "Information");

            while (true)
            {
                CleanUp();

                // startTime is today's date at 03:00 UTC and is rebuilt on each pass, so from
                // 03:00 until midnight the branch is taken every time; for example, at 09:15 the
                // jobs run, and they run again 20 seconds later.
                DateTime startTime= new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 3, 0, 0);
                if (DateTime.UtcNow > startTime)
                {
                    using (Entities context = new Entities())
                        foreach (vwJobsToExecute jobToExecute in context.vwJobsToExecutes)
                        {
                            Guid? activityId = StartJob(jobToExecute);

                            // A null activityId means StartJob got no id back, so that job is
                            // skipped entirely.
                            if (activityId != null)
                            {
                                Trace.WriteLine("Working", "Information");
                                ExecuteJob(jobToExecute);
                                // StopJob is reached only when ExecuteJob returns normally; a
                                // SqlException from the job propagates out of the loop first.
                                StopJob(activityId.Value);
                            }
                        }

                    Thread.Sleep(20000);
                }
                else
                {
                    // Before 03:00 the loop rechecks the time every 2 seconds, still calling
                    // CleanUp on each pass.
                    Thread.Sleep(2000);
                }
            }
        }

        public override bool OnStart()
        {
            // Set the maximum number of concurrent connections 
            ServicePointManager.DefaultConnectionLimit = 12;

            return base.OnStart();
        }

        string DefaultConnectionString()
        {
            return System.Configuration.ConfigurationManager.ConnectionStrings["DefaultSqlAzure"].ConnectionString;
        }

        void ExecuteJob(vwJobsToExecute job)
        {
            // A null or empty ConnectionStringToUse falls back to the DefaultSqlAzure connection
            // string from configuration.
            string connectionString = string.IsNullOrEmpty(job.ConnectionStringToUse)
                                          ? DefaultConnectionString()
                                          : job.ConnectionStringToUse;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = job.SqlToExecute;
                        // SqlToExecute is treated as a stored procedure name, not as free-form SQL
                        // text.
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (SqlException)
                {
                    Trace.TraceError("SqlException");
                    // The error is logged and then rethrown unchanged, so the caller sees the
                    // original exception.
                    throw;
                }
            }
        }

        /// <summary>
        /// Start the activity of the JobToExecute.  This enables auditing & visibility for administrators
        /// </summary>
        /// <param name="job"></param>
        /// <returns>generated JobActivityId</returns>
        Guid? StartJob(vwJobsToExecute job)
        {
            Guid? activityId = null;

            using (Entities dbContext = new Entities())
            {
                // The parameter is typed Guid? with no value so the store function can fill it as
                // an output; its Value is read after the call.
                var activityIdParam = new System.Data.Entity.Core.Objects.ObjectParameter("ActivityId", typeof(Guid?));
                dbContext.StartJob(job.JobId, activityIdParam);

                // A database NULL comes back as DBNull rather than null, so both are checked
                // before the cast to Guid.
                if (activityIdParam.Value != null && activityIdParam.Value.GetType() != typeof(DBNull))
                {
                    activityId = (Guid)activityIdParam.Value;
                }
            }

            return activityId;
        }

        void StopJob(Guid activityId)
        {
            // Allows up to 5 retries, 150 ms apart, for errors that the SQL Azure strategy
            // classifies as transient.
            RetryPolicy<SqlAzureTransientErrorDetectionStrategy> retryPolicy = new RetryPolicy<SqlAzureTransientErrorDetectionStrategy>(5, TimeSpan.FromMilliseconds(150));

            using (ReliableSqlConnection conn = new ReliableSqlConnection(DefaultConnectionString(), retryPolicy))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "StopJob";
                    cmd.Parameters.AddWithValue("@ActivityId", activityId);
                    conn.ExecuteCommand(cmd, retryPolicy);
                }
            }
        }

        void CleanUp()
        {
            using (Entities dbContext = new Entities())
            {
                dbContext.CleanUp();
            }
        }
    }
}
