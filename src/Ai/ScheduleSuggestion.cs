using Gardano.Tools;

namespace Gardano.Ai;

/// <summary>一次自然语言排程的结构化建议。</summary>
/// <param name="Title">识别出的事件标题。</param>
/// <param name="Due">开始时间（解析不出则为空）。</param>
/// <param name="AllDay">全天事件（无具体时刻）。</param>
/// <param name="Repeat">循环规则。</param>
/// <param name="End">结束时间（须晚于开始）。</param>
/// <param name="RemindBefore">提前量（分钟，0=准点）。</param>
internal sealed record ScheduleSuggestion(string Title, DateTime? Due, bool AllDay, RepeatKind Repeat,
    DateTime? End = null, int? RemindBefore = null);
