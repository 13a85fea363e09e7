using System;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Runtime.Serialization;

namespace AgentWorker.Model {
    
    #region Contexts
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public class Entities : ObjectContext {
        #region Constructors
    
        /// <summary>
        /// Initializes a new Entities object using the connection string found in the 'Entities' section of the application configuration file.
        /// </summary>
        public Entities() : 
                base("name=Entities", "Entities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
    
        /// <summary>
        /// Initialize a new Entities object.
        /// </summary>
        public Entities(string connectionString) : 
                base(connectionString, "Entities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
    
        /// <summary>
        /// Initialize a new Entities object.
        /// </summary>
        public Entities(EntityConnection connection) : 
                base(connection, "Entities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
        #endregion

        #region ObjectSet Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<vwJobsToExecute> vwJobsToExecutes {
            get {
                if ((_vwJobsToExecutes == null)) {
                    _vwJobsToExecutes = base.CreateObjectSet<vwJobsToExecute>("vwJobsToExecutes");
                }
                return _vwJobsToExecutes;
            }
        }
        private ObjectSet<vwJobsToExecute> _vwJobsToExecutes;

        #endregion

        #region AddTo Methods
        
        /// <summary>
        /// Deprecated Method for adding a new object to the vwJobsToExecutes EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTovwJobsToExecutes(vwJobsToExecute vwJobsToExecute) {
            base.AddObject("vwJobsToExecutes", vwJobsToExecute);
        }

        #endregion

        #region Function Imports
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public int CleanUp() {
            return base.ExecuteFunction("CleanUp");
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        /// <param name="activityId">No Metadata Documentation available.</param>
        public int StopJob(Nullable<global::System.Guid> activityId) {
            ObjectParameter activityIdParameter;
            if (activityId.HasValue) {
                activityIdParameter = new ObjectParameter("ActivityId", activityId);
            }
            else {
                activityIdParameter = new ObjectParameter("ActivityId", typeof(global::System.Guid));
            }
    
            return base.ExecuteFunction("StopJob", activityIdParameter);
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        /// <param name="jobId">No Metadata Documentation available.</param>
        /// <param name="activityId">No Metadata Documentation available.</param>
        public int StartJob(Nullable<int> jobId, ObjectParameter activityId) {
            ObjectParameter jobIdParameter;
            if (jobId.HasValue) {
                jobIdParameter = new ObjectParameter("JobId", jobId);
            }
            else {
                jobIdParameter = new ObjectParameter("JobId", typeof(int));
            }
    
            return base.ExecuteFunction("StartJob", jobIdParameter, activityId);
        }

        #endregion
    }

    #endregion

    #region Entities
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="SqlAzureAgentModel", Name="vwJobsToExecute")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class vwJobsToExecute : EntityObject {
        #region Factory Method
        /// <summary>
        /// Create a new vwJobsToExecute object.
        /// </summary>
        /// <param name="jobId">Initial value of the JobId property.</param>
        /// <param name="sqlToExecute">Initial value of the SqlToExecute property.</param>
        public static vwJobsToExecute CreatevwJobsToExecute(global::System.Int32 jobId, global::System.String sqlToExecute) {
            vwJobsToExecute vwJobsToExecute = new vwJobsToExecute();
            vwJobsToExecute.JobId = jobId;
            vwJobsToExecute.SqlToExecute = sqlToExecute;
            return vwJobsToExecute;
        }
        #endregion

        #region Primitive Properties
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public int JobId {
            get {
                return _JobId;
            }
            set {
                if (_JobId != value) {
                    ReportPropertyChanging("JobId");
                    _JobId = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("JobId");
                }
            }
        }
        private int _JobId;
        private global::System.String _SqlToExecute;
        private global::System.String _ConnectionStringToUse;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String SqlToExecute {
            get {
                return _SqlToExecute;
            }
            set {
                if (_SqlToExecute != value) {
                    ReportPropertyChanging("SqlToExecute");
                    _SqlToExecute = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("SqlToExecute");
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ConnectionStringToUse {
            get {
                return _ConnectionStringToUse;
            }
            set {
                ReportPropertyChanging("ConnectionStringToUse");
                _ConnectionStringToUse = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ConnectionStringToUse");
            }
        }

        #endregion
    }

    #endregion
}
