/*
 * Snapshot of a program's id and dates. Create copies MetaDataEndDate rather than the computed
 * EndDate, so planned end dates and manual termination are not reflected.
 */
namespace PTM2.Models
{
    public class ProgramMetaData
    {
        public string Guid { get; set; }
        public System.DateTime EndDate { get; set; }
        public System.DateTime StartDate { get; set; }

        public static ProgramMetaData Create(PTProgram program)
        {
            return new ProgramMetaData
            {
                Guid = program.Guid,
                EndDate = program.MetaDataEndDate,
                StartDate = program.StartDate
            };
        }
    }
}
