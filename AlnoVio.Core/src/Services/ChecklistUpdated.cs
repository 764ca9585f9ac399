namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Declares an event signature carrying only the changed checklist's int id.
    /// </summary>
    public delegate void ChecklistUpdated(int checklistId);
}
