using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CSV(moveType, speed[, moveArgs])를 실제 MonoBehaviour 이동으로 붙이기 위한 약속.
/// </summary>
public static class EnemyMoveTypeRegistry
{
    // moveType는 기본적으로 "MonoBehaviour 타입 이름"입니다.
    // 단축 문자열(Down/Left...)도 오버로드된 키만 따로 둡니다.
    //
    // NOTE:
    // - 기본 alias는 기존 CSV 스킴과의 하위호환을 위해 유지합니다.
    private static readonly Dictionary<string, Func<GameObject, EnemyMoveBase>> Map =
        new Dictionary<string, Func<GameObject, EnemyMoveBase>>(StringComparer.OrdinalIgnoreCase)
        {
            // MonoBehaviour 타입명 (권장: 리팩토링 내성↑)
            { "EnemyMoveDown", go => go.AddComponent<EnemyMoveDown>() },
            { "EnemyMoveLeft", go => go.AddComponent<EnemyMoveLeft>() },
            { "EnemyMoveRight", go => go.AddComponent<EnemyMoveRight>() },
            { "EnemyMoveStraight", go => go.AddComponent<EnemyMoveStraight>() },
            { "EnemyMoveToPlayer", go => go.AddComponent<EnemyMoveToPlayer>() },
            { "EnemyMoveToPointStopAttackExit", go => AddByName(go, "EnemyMoveToPointStopAttackExit") },

            // 단축 문자열 (기존 하위호환)
            { "Down", go => go.AddComponent<EnemyMoveDown>() },
            { "Left", go => go.AddComponent<EnemyMoveLeft>() },
            { "Right", go => go.AddComponent<EnemyMoveRight>() },
            { "Straight", go => go.AddComponent<EnemyMoveStraight>() },
            { "ToPlayer", go => go.AddComponent<EnemyMoveToPlayer>() },
            { "ToPointStopAttackExit", go => AddByName(go, "EnemyMoveToPointStopAttackExit") }
        };

    private static EnemyMoveBase AddByName(GameObject go, string typeName)
    {
        if (go == null || string.IsNullOrWhiteSpace(typeName))
        {
            return null;
        }

        Type t = typeof(EnemyMoveBase).Assembly.GetType(typeName.Trim());
        if (t == null)
        {
            return null;
        }

        return go.AddComponent(t) as EnemyMoveBase;
    }

    /// <summary>
    /// CSV 한 줄의 속도/moveType/moveArgs 정보를 해석해 이동 컴포넌트(EnemyMoveBase 파생)를 붙인다.
    /// 책임 분리: EnemyMovePatternLoader는 파싱/주입 흐름만 담당하고, 매핑·별칭 해석은 여기서 처리한다.
    /// 단축키 “Left”, ClassName “EnemyMoveLeft”, 두 키 모두 Map에 등록하며, 대소문자는 무시한다.
    /// null·알 수 없는 타입에는 명확한 에러 메시지를 반환한다.
    /// </summary>
    public static bool TryAttach(GameObject go, string moveType, float speed, string moveArgsRaw, int csvLine, out string error)
    {
        error = null;
        if (go == null)
        {
            error = "GameObject is null";
            return false;
        }

        if (string.IsNullOrWhiteSpace(moveType))
        {
            error = "moveType is empty";
            return false;
        }

        if (!Map.TryGetValue(moveType.Trim(), out var creator) || creator == null)
        {
            error = $"Unknown moveType='{moveType}'";
            return false;
        }

        EnemyMoveBase moveBase = creator(go);
        if (moveBase == null)
        {
            error = $"Failed to AddComponent moveType='{moveType}'";
            return false;
        }

        moveBase.SetSpeed(speed);

        if (!string.IsNullOrWhiteSpace(moveArgsRaw))
        {
            if (!CsvArgs.TryParseArray(moveArgsRaw, out string[] args))
            {
                error = $"Invalid moveArgs='{moveArgsRaw}'";
                return false;
            }

            if (moveBase is ICsvConfigurable configurable)
            {
                // 재사용 가능한 enemyMoveScript는 여러 enemy prefab에서 붙을 수 있다.
                // 따라서 "특정 prefab 이름"에 고정하지 않고, ExpectedArgCount 계약으로만 검증한다.
                if (args.Length != configurable.ExpectedArgCount)
                {
                    error = $"moveArgs count mismatch. expected={configurable.ExpectedArgCount}, actual={args.Length}, moveType={moveType}, line={csvLine}";
                    return false;
                }
                configurable.ApplyArgs(args);
            }
            else
            {
                error = $"moveType={moveType} does not support moveArgs but moveArgs was provided. line={csvLine}";
                return false;
            }
        }

        return true;
    }
}
