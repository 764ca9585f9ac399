/*
 * Event data that pairs a checklist item with a checklist value; both are passed to the
 * constructor and can be replaced afterwards.
 */
using System;
using AlnoVio.Core.Models;

namespace AlnoVio.Cross
{
    public class ActionArgs : EventArgs
    {
        public ChecklistItem ChecklistItem { get; set; }
        public IChecklistValue ChecklistValue { get; set; }
        public ActionArgs(ChecklistItem checklistItem, IChecklistValue checklistValue)
        {
            ChecklistItem = checklistItem;
            ChecklistValue = checklistValue;
        }
    }
}
