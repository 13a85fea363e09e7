/*
 * Exposes the Entities object context: a lazily created set over vwJobsToExecutes rows, plus
 * wrappers that call the CleanUp, StopJob and StartJob store functions through ExecuteFunction and
 * return its integer result. WorkerRole creates a short-lived context for each operation.
 */
namespace AgentWorker.Model
{
    using System;
    using System.Data.Objects;
    using System.Data.Objects.DataClasses;
    
    public class Entities : ObjectContext
    {
        private ObjectSet<vwJobsToExecute> _vwJobsToExecutes;
    
        public Entities()
            : base("name=Entities", "Entities")
        {
            // Each of the three constructors enables lazy loading the same way, so behaviour does
            // not depend on which connection source is used.
            ContextOptions.LazyLoadingEnabled = true;
        }
        
        public Entities(string connectionString)
            : base(connectionString, "Entities")
        {
            ContextOptions.LazyLoadingEnabled = true;
        }
        
        public Entities(System.Data.EntityClient.EntityConnection connection)
            : base(connection, "Entities")
        {
            ContextOptions.LazyLoadingEnabled = true;
        }
        
    	public ObjectSet<vwJobsToExecute> vwJobsToExecutes
    	{
    	    get
    	    {
    	        // The set is created on first access and reused for the rest of this context's
    	        // life.
    	        if ((_vwJobsToExecutes == null))
    	        {
    	            _vwJobsToExecutes = base.CreateObjectSet<vwJobsToExecute>("vwJobsToExecutes");
    	        }
    	        return _vwJobsToExecutes;
    	    }
    	}
    
    	public void AddTovwJobsToExecutes(vwJobsToExecute vwJobsToExecute)
    	{
    	    base.AddObject("vwJobsToExecutes", vwJobsToExecute);
    	}
    
    	public int CleanUp()
    	{
    	    return ExecuteFunction("CleanUp");
    	}
    
    	public int StopJob(Nullable<global::System.Guid> activityId)
    	{
    		// A null activityId still yields a parameter, typed as Guid with no value, so the
    		// function always receives an ActivityId argument.
    		var activityIdParameter = activityId.HasValue ?
    			new ObjectParameter("ActivityId", activityId) :
    			new ObjectParameter("ActivityId", typeof(global::System.Guid));
    
    	    return ExecuteFunction("StopJob", activityIdParameter);
    	}
    
    	/// <summary>
    	/// activityId is supplied by the caller rather than built here, so the caller can read its
    	/// Value after the call returns.
    	/// </summary>
    	public int StartJob(Nullable<int> jobId, ObjectParameter activityId)
    	{
    		var jobIdParameter = jobId.HasValue ?
    			new ObjectParameter("JobId", jobId) :
    			new ObjectParameter("JobId", typeof(int));
    
    	    return ExecuteFunction("StartJob", jobIdParameter, activityId);
    	}
    }
}
