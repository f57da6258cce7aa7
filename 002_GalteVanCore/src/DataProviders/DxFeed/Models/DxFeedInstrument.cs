using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GalteVan.Core.DataProviders.DxFeed.Models
{
  /// <summary>
  /// Provider instrument record. Category attributes split the properties into "Main" and "Provider
  /// specific" groups for display. Every property carrying XmlIgnore, which is all of Main except
  /// LocalSymbol, is skipped by XmlSerializer. XML output therefore holds the provider-specific
  /// fields plus LocalSymbol, but not Symbol, Type, Multiplier or Product. Those survive only where
  /// another serializer is used. All value fields are nullable, so a missing provider value stays
  /// null rather than zero. Multiplier on PRODUCT rows can be overwritten during search with the
  /// multiplier of the first future whose Product equals the row's Symbol.
  /// </summary>
  [Serializable]
  public class DxFeedInstrument : IDxFeedInstrument
  {
    #region Свойства, выведенные в отдельную группу.

    /// <summary>
    /// Полное локальное имя инструмента
    /// </summary>
    [Category("Provider specific")]
    public string LocalDescription { get; set; }

    /// <summary>
    /// признак опциона - название коммодити или индекса на который опционный контракт опирается
    /// (например - SPX, DJX, SPY, CLX7, SPX7 и т.д.)
    /// </summary>
    [Category("Provider specific")]
    public string Opol { get; set; }

    /// <summary>
    /// данные по бирже - Example: "EXCHANGE/DATA1:DATA2:..."
    /// </summary>
    [Category("Provider specific")]
    public string ExchangeData { get; set; }

    /// <summary>
    /// Базовая валюта. Examples: "USD" or "EUR".
    /// </summary>
    [Category("Provider specific")] 
    public string BaseCurrency { get; set; }

    /// <summary>
    /// Classification of Financial Instruments code (CFI).
    /// Inforamtion - http://en.wikipedia.org/wiki/Classification_of_Financial_Instruments
    /// </summary>
    [Category("Provider specific")]
    public string Cfi { get; set; }

    /// <summary>
    /// International Securities Identification Number (ISIN).
    /// Inforamtion - http://en.wikipedia.org/wiki/International_securities_identification_number
    /// </summary>
    [Category("Provider specific")]
    public string Isin { get; set; }

    /// <summary>
    /// универсальный биржевой идентификатор (ключ специальные торговые условия, the Stock Exchange Daily Official List)
    /// </summary>
    [Category("Provider specific")]
    public string Sedol { get; set; }

    /// <summary>
    /// Like its neighbours in this group, Cusip is a plain string without XmlIgnore, so it is
    /// written to XML output.
    /// </summary>
    [Category("Provider specific")]
    public string Cusip { get; set; }

    /// <summary>
    /// 'Industry Classification Benchmark' - код отрасли (http://en.wikipedia.org/wiki/Industry_Classification_Benchmark)
    /// </summary>
    [Category("Provider specific")]
    public double? Icb { get; set; }

    /// <summary>
    /// 'Standard Industrial Classification'
    /// </summary>
    [Category("Provider specific")]
    public double? Sic { get; set; }

    /// <summary>
    /// идентификатор инструмента - продукта: "AAPL", "ETH/BTC:BITTREX" 
    /// </summary>
    [Category("Provider specific")]
    public string Underlying { get; set; }

    /// <summary>
    /// метод суммирования торговли - средство достижения баланса между её выгодой и риском нанести убыток
    /// </summary>
    [Category("Provider specific")]
    public double? Spc { get; set; }

    /// <summary>
    /// дополнительные данные, обеспечивающие обратную совместимость.  
    /// В настоящее время это поле используется только для аттрибутов SSI (ISO10962).
    /// Пример (точка указывает на отсутствие набора данных): "MLYNU8-8-3-1.MLYNU8.0356.48..."
    /// </summary>
    [Category("Provider specific")]
    public string AdditionalUnderlying { get; set; }

    /// <summary>
    /// Месяц-год экспирации опциона
    /// </summary>
    [Category("Provider specific")]
    public string Mmy { get; set; }

    /// <summary>
    /// Дата экспирации опциона
    /// </summary>
    [Category("Provider specific")]
    public DateTime? Expiration { get; set; }

    /// <summary>
    /// сроки действия сделки
    /// </summary>
    [Category("Provider specific")]
    public DateTime? LastTrade { get; set; }

    /// <summary>
    /// Страйк
    /// </summary>
    [Category("Provider specific")]
    public double? Strike { get; set; }

    /// <summary>
    /// Стиль экспирации опциона
    /// </summary>
    [Category("Provider specific")]
    public string ExpirationStyle { get; set; }

    /// <summary>
    /// Стиль расчёта по опциону
    /// </summary>
    [Category("Provider specific")]
    public string SettlementStyle { get; set; }

    /// <summary>
    /// дата в которой рассчитывается первый выплата процентов по облигации
    /// </summary>
    [Category("Provider specific")]
    public DateTime? FirstInterestDate { get; set; }

    /// <summary>
    /// ссудный процент, текущая процентная ставка
    /// </summary>
    [Category("Provider specific")]
    public double? InterestRate { get; set; }

    /// <summary>
    /// дата начала обращения цб или страховки
    /// </summary>
    [Category("Provider specific")]
    public DateTime? IssueDate { get; set; }

    #endregion

    #region Свойства, выведенные в отдельную группу (Main).

    /// <summary>
    /// Тип инструмента
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Type { get; set; }

    /// <summary>
    /// Идентификатор инструмента
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Symbol { get; set; }

    /// <summary>
    /// Краткое локальное имя инструмента, используемое на рынке
    /// </summary>
    [Category("Main")]
    public string LocalSymbol { get; set; }

    /// <summary>
    /// Полное описание инструмента
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Description { get; set; }

    /// <summary>
    /// Страна инструмента
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Country { get; set; }

    /// <summary>
    /// Биржи инструмента
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Exchanges { get; set; }

    /// <summary>
    /// Мультипликатор цены
    /// В случае нахождения в поиске инструментов null, мультипликатор механически подставляется
    /// для инструменторов с типом PRODUCT
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public double? Multiplier { get; set; } 

    /// <summary>
    /// Размерность цены
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string PriceIncrements { get; set; } 

    /// <summary>
    /// Часы торговли
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string TradingHours { get; set; }

    /// <summary>
    /// Провайдером может осуществляться возврат в поле только указанного кода валюты (кросс-курса).
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Currency { get; set; }

    /// <summary>
    /// Объединение характерных признаков различных продуктов
    /// Например, набор контрактов EW4F6X опирается на labmaster EW4F6 (variation равно 4 and revison равно 0).
    /// Контракты EW1F6 и EW1F6M опираются оба на лабмастер EW1F6 (разновидность , House, опция стилей, ревизия равно 0 и 3).
    /// </summary>
    [XmlIgnore]
    [Category("Main")]
    public string Product { get; set; }

    #endregion
  }
}
