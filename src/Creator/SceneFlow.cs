using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Creator
{
    public class SceneFlow : MonoBehaviour
    {
        public UniTask ReloadGameplayAsync(string sceneName) => default;
    }
}
