/*
 * Keeps track of whether the legal panel is open and mirrors that state to the animator's "Open"
 * bool, so other code can read isOpen.
 */
using UnityEngine;

namespace Overly
{
    public class LegalHandler : Singleton<LegalHandler>
    {

        [SerializeField] private Animator anim;
        public bool isOpen { get; protected set; }

        public void SetOpen(bool state)
        {
            isOpen = state;
            anim.SetBool("Open", state);
        }

    }
}
