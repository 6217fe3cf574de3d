/*
 * Copies five values of Game.current._money into a plain data object when saving and copies them
 * back onto that same object when loading: the balance, the loan, the loan limit, the interest
 * rate and m_failsAt. Both directions go through Game.current._money, so Game.current must be set
 * before either one runs.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class GameMoneyConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(GameMoney);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<GameMoneyData>(reader);
        Game.current._money.current_balance = data.current_balance;
        Game.current._money.current_bank_loan = data.current_bank_loan;
        Game.current._money.max_bank_loan = data.max_bank_loan;
        Game.current._money.bank_interest_rate = data.bank_interest_rate;
        Game.current._money.m_failsAt = data.m_failsAt;
        // Returns the updated existing object instead of a new one, so other references to it stay
        // valid.
        return Game.current._money;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new GameMoneyData();
        data.current_balance = Game.current._money.current_balance;
        data.current_bank_loan = Game.current._money.current_bank_loan;
        data.max_bank_loan = Game.current._money.max_bank_loan;
        data.bank_interest_rate = Game.current._money.bank_interest_rate;
        data.m_failsAt = Game.current._money.m_failsAt;
        serializer.Serialize(writer, data);
    }

    sealed class GameMoneyData
    {
        public double current_balance;
        public double current_bank_loan;
        public double max_bank_loan;
        public double bank_interest_rate;
        /// <summary>
        /// Nullable, so a missing value is written as null and loads back as null rather than 0.
        /// </summary>
        public int? m_failsAt;
    }
}
