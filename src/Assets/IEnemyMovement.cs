/// <summary>
/// 敵の移動コンポーネントの目印。付いていれば EnemyBase は自前の下降移動をしない。
/// </summary>
public interface IEnemyMovement
{
}
