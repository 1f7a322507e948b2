using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SelectDatePopupOFF : State
    {
        #region Params
        ActivityFilter filter;
        #endregion



        #region Compositions
        //Pertenece a esta Maquina de Estado, gracias a esta composicion tendremos controlada el acceso a las variables y metodos de la Maquina de Estado.
        protected SelectDateStateMachine _sm;
        #endregion



        public SelectDatePopupOFF(SelectDateStateMachine stateMachine)
            : base("SelectDatePopupOFF", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
        }

        public override bool Validate()
        {
            return true;
        }
    }
}
