namespace galnevex.Integrations.MyBrivoza
{

    /// <summary>
    /// Indica o estado global em que é possível encontrar um pedido de processamento
    /// </summary>
    public enum EstadoPedido
    {
        /// <summary>
        /// Indefinido is 0, the default before any outcome is set.
        /// </summary>
        Indefinido = 0,
        Sucesso = 1,

        /// <summary>
        /// Erro ao realizar o pedido. Trata-se de falhas associadas aos dados submetidos, pelo que não tem sentido re-submeter o processamento sem que alguma alteração tenha sido reportada.
        /// </summary>
        FalhaPedido = 2,

        /// <summary>
        /// Erro de “infra-estrutura”. Deverá ser tido em conta nas re-submissões
        /// </summary>
        ErroPedido = 3,
    }

    /// <summary>
    /// Indica o estado em que se encontra a tentativa de criar o cartão escolar e, se em falha, o tipo de erro que foi detetado.
    /// </summary>
    public enum EstadoCriacaoCartao
    {
        /// <summary>
        /// Pendente is 0, so an unset card state reads as pending, not as an error.
        /// </summary>
        Pendente = 0,
        Sucesso = 1,
        Erro = 2,
    }

    public enum EstadoCriacaoCartaoErro
    {
        Indefinido = 0,
        Fotografia = 1,
        /// <summary>
        /// Numbered 99, not 2, so values 2 to 98 are undefined and Enum.IsDefined rejects them.
        /// </summary>
        Interno = 99,
    }
}
