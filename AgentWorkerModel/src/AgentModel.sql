-- The agent database, in PostgreSQL's dialect: it runs behind the SQL Azure stand-in (stubs/SqlAzure).
-- Days are UTC.
CREATE SCHEMA dbo;
DO $$ BEGIN
    EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database());
END $$;

CREATE TABLE dbo.Jobs (
    JobId serial PRIMARY KEY,
    SqlToExecute text NOT NULL,          -- the name of the procedure to run
    ConnectionStringToUse text           -- null or empty: the default database
);

CREATE TABLE dbo.JobActivities (
    ActivityId uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    JobId int NOT NULL REFERENCES dbo.Jobs,
    StartTime timestamptz NOT NULL DEFAULT now(),
    StopTime timestamptz
);

-- The jobs due now: those with no activity started today.
CREATE VIEW dbo.vwJobsToExecute AS
    SELECT j.JobId, j.SqlToExecute, j.ConnectionStringToUse FROM dbo.Jobs j
    WHERE NOT EXISTS (SELECT 1 FROM dbo.JobActivities a
                      WHERE a.JobId = j.JobId AND a.StartTime >= date_trunc('day', now(), 'UTC'));

-- Records a new activity and hands back its id, or NULL when the job already started today.
CREATE PROCEDURE dbo.StartJob(JobId int, INOUT ActivityId uuid) LANGUAGE plpgsql AS $$
BEGIN
    ActivityId := NULL;
    INSERT INTO dbo.JobActivities AS n (JobId)
        SELECT StartJob.JobId WHERE NOT EXISTS (SELECT 1 FROM dbo.JobActivities a
            WHERE a.JobId = StartJob.JobId AND a.StartTime >= date_trunc('day', now(), 'UTC'))
        RETURNING n.ActivityId INTO ActivityId;
END $$;

CREATE PROCEDURE dbo.StopJob(ActivityId uuid) LANGUAGE sql AS $$
    UPDATE dbo.JobActivities a SET StopTime = now() WHERE a.ActivityId = StopJob.ActivityId;
$$;

-- Activities that started over an hour ago and never stopped are cleared, so their job is due again.
CREATE PROCEDURE dbo.CleanUp() LANGUAGE sql AS $$
    DELETE FROM dbo.JobActivities WHERE StopTime IS NULL AND StartTime < now() - interval '1 hour';
$$;
