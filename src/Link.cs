namespace Viewer.Core;

/// <summary>RP 路由结果：消费者 RP 经网关可路由到的生产者 DP。</summary>
/// <param name="Rp">消费者 RP。</param>
/// <param name="Dp">被路由到的生产者 DP；未找到时为 <c>null</c>。</param>
/// <param name="Gateway">网关路径信息；非网关场景为 <c>null</c>。</param>
/// <param name="Issues">路由问题描述；正常时为空串。</param>
public sealed record Link(
    Item Rp,
    Item? Dp,
    GatewayPath? Gateway,
    string Issues)
{
    /// <summary>可供 UI 直接显示的状态文本。</summary>
    public string Status =>
        Dp == null ? "未解析" :
        (Issues.Length == 0 ? "正常" : Issues);
}
