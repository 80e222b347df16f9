using System.Collections.Generic;

namespace Viewer.Core;

/// <summary>网关路径中的一跳：表示如何穿过 RDCU 本地网关分发数据。</summary>
/// <param name="Rdcu">网关所在的 RDCU 名称。</param>
/// <param name="File">CENTRAL 条目类型名称。</param>
/// <param name="Input">网关入口 LN。</param>
/// <param name="Physical">网关物理层 LN，可为空。</param>
/// <param name="Output">网关返回给其他 RDCU 的输出 LN。</param>
/// <param name="Vl">输出 LN 所属 VL 名称。</param>
/// <param name="DpId">输出 LN 对应的 DP ID。</param>
public sealed record GatewayHop(
    string Rdcu,
    string File,
    string Input,
    string Physical,
    string Output,
    string Vl,
    string DpId);

/// <summary>一条 RP 到 DP 的网关路径（可能包含多跳）。</summary>
/// <param name="RpId">消费者 RP ID。</param>
/// <param name="SourceId">最终发送给消费者的 DP ID。</param>
/// <param name="Hops">按消费者到生产者顺序排列的跳。</param>
/// <param name="TooDeep">是否因超过最大跳数停止遍历。</param>
public sealed record GatewayPath(
    string RpId,
    string SourceId,
    List<GatewayHop> Hops,
    bool TooDeep = false);
