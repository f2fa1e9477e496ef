/*
 * Holds tunable values for an island encounter as an asset, with editor limits on each field.
 */
using UnityEngine;
namespace Pirateers{[CreateAssetMenu(menuName="Pirateers/Island encounter")]
 public sealed class PirateersIslandConfig:ScriptableObject{
  [Min(1)]public float enemyHealth=80f,supportHealth=120f;
  [Min(.25f)]public float spawnInterval=2.5f;[Min(.1f)]public float decisionInterval=.3f;[Min(1)]public float detectionRadius=28f,activationRadius=22f;
  [Range(0,12)]public int initialGuards=4;[Range(0,32)]public int collapseGuards=10;
  /// <summary>
  /// The limits keep the periodic enemy cap and the total enemy cap at least 1.
  /// </summary>
  [Range(1,32)]public int periodicEnemyLimit=12;[Range(1,48)]public int maximumEnemies=24;
  [Min(1)]public float corpseLifetime=6f;[Min(.5f)]public float fallDuration=2.2f;}}
