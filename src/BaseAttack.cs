/*
 * Holds a slotted attack's type and its level, which starts at 1; callers keep level within
 * MAX_LEVEL.
 */
using UnityEngine;

public enum AttackType
{
    FireProjectile,
    IceArc
}

public class BaseAttack : MonoBehaviour
{
    public const int MAX_LEVEL = 5;

    public int level = 1;
    public AttackType attackType;
}
