using System;
using UnityEngine;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif

namespace ForgeTax.Standalone
{
    public sealed class RunebladePreview : MonoBehaviour
    {
        public RunebladeRig[] stages = Array.Empty<RunebladeRig>();
        public Transform turntable;
        public Camera previewCamera;
        public bool autoRotate = true;
        public bool showUI = true;
        public bool autoSequence;
        public Font font;
        public int selected;
        bool effects = true;
        bool animate = true;
        float sequenceClock;

        public RunebladeRig Current => stages[Mathf.Clamp(selected,0,stages.Length-1)];
        void Start(){Select(selected);}

        public void Select(int index)
        {
            selected = Mathf.Clamp(index,0,stages.Length-1);
            for(int i=0;i<stages.Length;i++) stages[i].gameObject.SetActive(i==selected);
            Current.SetEffects(effects); Current.SetAnimation(animate);
            Current.ResetPresentation(); Current.Awaken(); sequenceClock = 0f;
        }

        public void SetEffects(bool value){effects=value;Current.SetEffects(value);}
        public void SetAnimation(bool value){animate=value;Current.SetAnimation(value);}
        void Update()
        {
            if(autoRotate && turntable) turntable.Rotate(0,Time.deltaTime*12,0,Space.Self);
            if(autoSequence)
            {
                sequenceClock += Time.deltaTime;
                if(sequenceClock >= 5f) Select((selected+1)%stages.Length);
            }
            #if ENABLE_INPUT_SYSTEM
            var k = Keyboard.current; if(k==null) return;
            if(k.rightArrowKey.wasPressedThisFrame) Select((selected+1)%stages.Length);
            if(k.leftArrowKey.wasPressedThisFrame) Select((selected+stages.Length-1)%stages.Length);
            if(k.spaceKey.wasPressedThisFrame) Current.Awaken();
            if(k.rKey.wasPressedThisFrame) autoRotate=!autoRotate;
            #endif
        }

        GUIStyle heading,body,button;
        void OnGUI()
        {
            if(!showUI || stages==null || stages.Length==0) return;
            if(heading==null)
            {
                heading=new GUIStyle(GUI.skin.label){font=font,fontSize=30,fontStyle=FontStyle.Bold}; heading.normal.textColor=new Color(.83f,.92f,1f);
                body=new GUIStyle(GUI.skin.label){font=font,fontSize=16,wordWrap=true}; body.normal.textColor=new Color(.63f,.72f,.84f);
                button=new GUIStyle(GUI.skin.button){font=font,fontSize=16};
            }
            GUI.Label(new Rect(30,22,700,45),"RUNE BLADE  /  +"+Current.grade+"  "+Current.displayName,heading);
            GUI.Label(new Rect(32,70,760,50),"독립 에셋 검수 · ← → 단계 이동 · Space 각성 · R 회전",body);
            float x=32,y=Screen.height-105;
            for(int i=0;i<stages.Length;i++)
            {
                GUI.backgroundColor=i==selected?new Color(.25f,.65f,1):Color.gray;
                if(GUI.Button(new Rect(x+i*76,y,68,36),"+"+stages[i].grade,button)) Select(i);
            }
            GUI.backgroundColor=Color.white;
            if(GUI.Button(new Rect(x,y+44,125,33),"각성 재생",button)) Current.Awaken();
            if(GUI.Button(new Rect(x+133,y+44,125,33),effects?"FX 켜짐":"FX 꺼짐",button)) SetEffects(!effects);
            if(GUI.Button(new Rect(x+266,y+44,125,33),autoRotate?"회전 켜짐":"회전 꺼짐",button)) autoRotate=!autoRotate;
            if(GUI.Button(new Rect(x+399,y+44,125,33),autoSequence?"자동 비교 켜짐":"자동 비교 꺼짐",button)) autoSequence=!autoSequence;
            if(GUI.Button(new Rect(x+532,y+44,125,33),animate?"애니메이션 켜짐":"애니메이션 꺼짐",button)) SetAnimation(!animate);
        }
    }
}
