/*
 * Record of one absence: employee number, absence text and begin date, all optional.
 */
using CalmeRia.Messages;

namespace CalmeRia.Messages.Employees;

public class EmployeeAbsencesData
{
    public string? EmployeeNo { get; set; }    
    public string? AbsenceText { get; set; }
    public DateTime? BeginDate { get; set; }
}
