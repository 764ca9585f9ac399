/*
 * Declares an event signature carrying only the changed checklist item's int id.
 */
namespace AlnoVio.Core.Services
{
    public delegate void ChecklistItemUpdated(int checklistItemId);
}
