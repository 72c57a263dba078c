// Stand-in for the game's security devices, the awareness panel and the vending machines.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Nivalis
{
    // Armed (active) during curfew; while armed it sees the player inside its range and angle, which raises awareness.
    public class SecurityCamera : MonoBehaviour
    {
        public Light spotlight;
        public Transform pivotX, pivotY;
        public float detectionRange = 14f, detectionAngle = 35f;
        public string GUID;
        public bool active, disabledForThisCurfew, isPlayerVisible;
        public float playerVisibilityTime;

        public void SetActive(bool on)
        {
            active = on;
            if (spotlight != null) spotlight.enabled = on;
        }

        private void Update()
        {
            var p = SingletonLocator.Get<PlayerManager>()?.LocalPlayer;
            var eye = pivotX != null ? pivotX : transform;
            var to = p != null ? p.transform.position + Vector3.up - eye.position : Vector3.zero;
            isPlayerVisible = active && p != null && to.magnitude < detectionRange && Vector3.Angle(eye.forward, to) < detectionAngle;
            playerVisibilityTime = isPlayerVisible ? playerVisibilityTime + Time.deltaTime : 0f;
            var curfew = SingletonLocator.Get<CurfewManager>();
            if (isPlayerVisible && curfew != null) curfew._awarness = Mathf.Min(1f, curfew._awarness + 0.01f * Time.deltaTime);
        }
    }

    // Hums while armed.
    public class SecurityDrone : MonoBehaviour
    {
        public GameObject view;
        public bool active;
        public AudioSource audioSource;

        private void Update()
        {
            if (audioSource == null || audioSource.isPlaying == active) return;
            if (active) audioSource.Play(); else audioSource.Stop();
        }
    }

    // Shows the curfew's awareness as a whole percentage and two fills.
    public class SecurityAwarenessPanel : MonoBehaviour
    {
        public TextMeshProUGUI awarenessPercentage;
        public Image baseFill, highlightFill;
        private float _shown = -1f;

        private void Update()
        {
            var c = SingletonLocator.Get<CurfewManager>();
            var v = c != null ? c._awarness : 0f;
            if (v == _shown) return;
            _shown = v;
            awarenessPercentage.text = $"AWARENESS {Mathf.RoundToInt(v * 100f)}%";
            baseFill.fillAmount = highlightFill.fillAmount = v;
        }
    }

    public class VendingMachine : MonoBehaviour { }

    public class VendingMachineView : MonoBehaviour { }
}
