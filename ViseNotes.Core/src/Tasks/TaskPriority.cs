/*
 * Task priority levels, None 0, Medium 1 and High 2.
 */
namespace ViseNotes.Core.Tasks;

public enum TaskPriority { None = 0, Medium = 1, High = 2 }
