/*
 * Defines the weight units and the reminder kinds the models use.
 */
namespace PTM2.Models
{
    public enum WeightUnit
    {
        Unknown,
        Kilograms,
        Pounds
    }
    
    public enum ReminderType
    {
        Exercise = 0,
        ProgramCompleted = 1
    }
}
