/*
 * Defines the vwJobsToExecute entity: one row per job to run, holding its id, the SQL to execute
 * and an optional connection string. Each setter raises ReportPropertyChanging before storing the
 * value and ReportPropertyChanged after it, which is how the owning context tracks changes.
 * CreatevwJobsToExecute builds an instance with only the two key properties set.
 */
namespace AgentWorker.Model
{
    using System;
    using System.Data.Objects.DataClasses;
    using System.Runtime.Serialization;
    
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="SqlAzureAgentModel", Name="vwJobsToExecute")]
    public class vwJobsToExecute : EntityObject
    {
        /// <summary>
        /// JobId and SqlToExecute together form the entity key, so both must be set for an instance
        /// to be identified.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public int JobId
        {
            get
            {
                return _JobId;
            }
            set
            {
                // Notifications are skipped when the value is unchanged; for example, setting 7
                // when JobId is already 7 raises nothing.
                if (_JobId != value)
                {
                    ReportPropertyChanging("JobId");
                    _JobId = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("JobId");
                }
            }
        }
        private int _JobId;
        
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public string SqlToExecute
        {
            get
            {
                return _SqlToExecute;
            }
            set
            {
                if (_SqlToExecute != value)
                {
                    ReportPropertyChanging("SqlToExecute");
                    // Passing false marks the value as non-nullable, so SetValidValue rejects a
                    // null SQL string.
                    _SqlToExecute = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("SqlToExecute");
                }
            }
        }
        private string _SqlToExecute;
        
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public string ConnectionStringToUse
        {
            get
            {
                return _ConnectionStringToUse;
            }
            set
            {
                // Unlike the key setters, this one reports a change even when the same value is
                // assigned again.
                ReportPropertyChanging("ConnectionStringToUse");
                _ConnectionStringToUse = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ConnectionStringToUse");
            }
        }
        private string _ConnectionStringToUse;
    
        /// <summary>
        /// ConnectionStringToUse is left null here, and ExecuteJob then falls back to the default
        /// connection string.
        /// </summary>
        public static vwJobsToExecute CreatevwJobsToExecute(int jobId, string sqlToExecute)
        {
            vwJobsToExecute vwJobsToExecute = new vwJobsToExecute();
            vwJobsToExecute.JobId = jobId;
            vwJobsToExecute.SqlToExecute = sqlToExecute;
            return vwJobsToExecute;
        }
    }
}
