// Stand-in for the game (RoR2, EntityStates): entity states, their state machines, skills and aim input.
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    [Serializable]
    public struct SerializableEntityStateType
    {
        // Kept as a name, as the game serialises it, so prefab copies carry it like any string.
        [SerializeField]
        private string typeName;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = stateType?.AssemblyQualifiedName;
        }

        public Type stateType => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; protected set; }
        public float age { get; protected set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected bool isAuthority => Util.HasEffectiveAuthority(outer.GetComponent<NetworkIdentity>());

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                damageStat = body.damage;
            }
        }
    }

    public class BaseSkillState : BaseState
    {
    }

    public class Idle : EntityState
    {
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        private EntityState nextState;

        public EntityState state { get; private set; }

        public void SetNextState(EntityState newState)
        {
            nextState = newState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(NewState(mainStateType));
        }

        private void FixedUpdate()
        {
            Advance();
            state.FixedUpdate();
        }

        private void Update()
        {
            Advance();
            state.Update();
        }

        private void OnDestroy()
        {
            state?.OnExit();
        }

        // A pending state takes over at the next tick; a machine that never had one starts in its initial state.
        private void Advance()
        {
            if (state == null && nextState == null)
            {
                nextState = NewState(initialStateType.stateType != null ? initialStateType : mainStateType);
            }
            if (nextState == null)
            {
                return;
            }
            EntityState entering = nextState;
            nextState = null;
            state?.OnExit();
            state = entering;
            entering.outer = this;
            entering.OnEnter();
        }

        private static EntityState NewState(SerializableEntityStateType type)
        {
            return type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        private Vector3? aimOriginOverride;

        // Aims from the body itself until the host places the aim origin.
        public Vector3 aimOrigin
        {
            get => aimOriginOverride ?? transform.position;
            set => aimOriginOverride = value;
        }

        public Ray GetAimRay()
        {
            return new Ray(aimOrigin, aimDirection);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public SkillDef skillDef;
        private int spentStock;
        private float rechargeStopwatch;

        public int stock => skillDef ? skillDef.baseMaxStock - spentStock : 0;

        public bool ExecuteIfReady()
        {
            if (!skillDef || skillDef.activationState.stateType == null || stock < skillDef.stockToConsume)
            {
                return false;
            }
            EntityStateMachine machine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);
            if (!machine)
            {
                return false;
            }
            machine.SetNextState((EntityState)Activator.CreateInstance(skillDef.activationState.stateType));
            spentStock += skillDef.stockToConsume;
            return true;
        }

        // Spent stock comes back one at a time, each after the recharge interval.
        private void FixedUpdate()
        {
            if (spentStock <= 0 || !skillDef)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= skillDef.baseRechargeInterval)
            {
                rechargeStopwatch -= skillDef.baseRechargeInterval;
                spentStock--;
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int stockToConsume = 1;
    }
}
