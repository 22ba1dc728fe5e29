using System;

namespace LanleVan.Application.Services;

/// <summary>
/// 手動修正的打卡紀錄: 員工、營業日、上下班時間 (UTC) 與原因。
/// </summary>
public record ManualCorrection(
    Guid EmployeeId,
    DateOnly BusinessDate,
    DateTime ClockInUtc,
    DateTime? ClockOutUtc,
    string Reason);
