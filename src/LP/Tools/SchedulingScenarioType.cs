namespace LP.Tools;

/// <summary>
/// Predefined Scheduling Scenario Types for SchedulingTool
/// 文脈ベースでシフト勤務スケジューリング問題を自動生成
/// </summary>
public enum SchedulingScenarioType
{
    /// <summary>
    /// 飲食店（ホール+キッチン）のシフトスケジューリング
    /// スタッフの空き時間と飲食店のピーク時間を考慮
    /// </summary>
    RestaurantStaffing,

    /// <summary>
    /// 病院看護師の夜勤シフトスケジューリング
    /// 2交代制・3交代制の比較、スキルマッピング
    /// </summary>
    HospitalNursing,

    /// <summary>
    /// 小売店（コンビニ等）のシフトスケジューリング
    /// モール/商店街/駅周辺の店舗タイプ別
    /// </summary>
    RetailStore,

    /// <summary>
    /// コールセンターのシフトスケジューリング
    /// 遅延・対面応対・外国語対応の言語別配置
    /// </summary>
    CallCenter,

    /// <summary>
    /// 警備員のシフトスケジューリング
    /// 都心部・住宅街・工場の配置パターン
    /// </summary>
    SecurityGuards
}
