/*
 * A plain data pair of a program title and a note about it.
 */
namespace PTM2.ViewModels;
public class ProgramNoteItem
{
    public string ProgramTitle { get; set; }
    public string Note { get; set; }
}
