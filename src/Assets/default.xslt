<?xml version="1.0" encoding="UTF-8"?>
<!-- BelvoRo Standart: UBL-TR faturasını (e-Fatura / e-Arşiv) sade bir HTML görünümüne çevirir (XSLT 1.0). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:inv="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
    exclude-result-prefixes="inv cac cbc">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>
  <!-- UBL tutarları 125.40 biçiminde gelir; ekranda 125,40 ve binlik ayraç nokta -->
  <xsl:decimal-format name="tr" decimal-separator="," grouping-separator="."/>

  <!-- <head> yazılmaz: HTML çıktısı bir StringWriter'a gittiğinde dönüştürücü head içine charset=utf-16 META ekler,
       oysa önizleme metni UTF-8 olarak gösterir ve kaydeder. Başlık ve stil yine head'e düşer. -->
  <xsl:template match="/">
    <xsl:for-each select="inv:Invoice">
      <html>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
        <title>Fatura <xsl:value-of select="cbc:ID"/></title>
        <style>
          body { font-family: Segoe UI, Arial, sans-serif; font-size: 13px; margin: 24px; }
          table { border-collapse: collapse; } td, th { padding: 3px 8px; text-align: left; vertical-align: top; }
          .lines { width: 100%; margin: 16px 0; } .lines th { background: #eee; } .lines td { border-top: 1px solid #ddd; }
          .n, .totals th { text-align: right; white-space: nowrap; } .totals { margin-left: auto; }
        </style>
        <body>
          <table width="100%"><tr>
            <td width="50%"><b>SATICI</b><br/><xsl:apply-templates select="cac:AccountingSupplierParty/cac:Party"/></td>
            <td><b>ALICI</b><br/><xsl:apply-templates select="cac:AccountingCustomerParty/cac:Party"/>
              <xsl:for-each select="cac:BuyerCustomerParty/cac:Party"><br/><b>ASIL ALICI</b><br/><xsl:apply-templates select="."/></xsl:for-each></td>
          </tr></table>
          <h2>FATURA</h2>
          <table>
            <tr><th>Fatura No</th><td><xsl:value-of select="cbc:ID"/></td></tr>
            <tr><th>Fatura Tarihi</th><td><xsl:apply-templates select="cbc:IssueDate"/></td></tr>
            <tr><th>ETTN</th><td><xsl:value-of select="cbc:UUID"/></td></tr>
            <tr><th>Senaryo</th><td><xsl:value-of select="cbc:ProfileID"/></td></tr>
            <tr><th>Fatura Tipi</th><td><xsl:value-of select="cbc:InvoiceTypeCode"/></td></tr>
            <xsl:for-each select="cac:DespatchDocumentReference"><tr><th>İrsaliye No</th><td><xsl:value-of select="cbc:ID"/></td></tr></xsl:for-each>
            <xsl:for-each select="cac:OrderReference"><tr><th>Sipariş No</th><td><xsl:value-of select="cbc:ID"/></td></tr></xsl:for-each>
            <xsl:for-each select="cac:PricingExchangeRate"><tr><th>Döviz Kuru</th><td>1 <xsl:value-of select="cbc:SourceCurrencyCode"/> = <xsl:value-of select="format-number(cbc:CalculationRate, '#.##0,0000', 'tr')"/> TRY</td></tr></xsl:for-each>
          </table>
          <table class="lines">
            <tr><th>Sıra</th><th>Mal / Hizmet</th><th class="n">Miktar</th><th class="n">Birim Fiyat</th><th class="n">İskonto</th><th class="n">KDV Oranı</th><th class="n">KDV Tutarı</th><th class="n">Tutar</th></tr>
            <xsl:for-each select="cac:InvoiceLine">
              <tr>
                <td><xsl:value-of select="cbc:ID"/></td>
                <td><xsl:value-of select="cac:Item/cbc:Name"/></td>
                <td class="n"><xsl:value-of select="format-number(cbc:InvoicedQuantity, '#.##0,####', 'tr')"/>&#160;<xsl:value-of select="cbc:InvoicedQuantity/@unitCode"/></td>
                <td class="n"><xsl:apply-templates select="cac:Price/cbc:PriceAmount"/></td>
                <td class="n"><xsl:for-each select="cac:AllowanceCharge[cbc:ChargeIndicator = 'false']">%<xsl:value-of select="format-number(cbc:MultiplierFactorNumeric * 100, '#.##0,##', 'tr')"/>&#160;(<xsl:apply-templates select="cbc:Amount"/>)</xsl:for-each></td>
                <td class="n">%<xsl:value-of select="format-number(cac:TaxTotal/cac:TaxSubtotal/cbc:Percent, '#.##0,##', 'tr')"/></td>
                <td class="n"><xsl:apply-templates select="cac:TaxTotal/cbc:TaxAmount"/></td>
                <td class="n"><xsl:apply-templates select="cbc:LineExtensionAmount"/></td>
              </tr>
            </xsl:for-each>
          </table>
          <table class="totals">
            <tr><th>Mal / Hizmet Toplam Tutarı</th><td class="n"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:LineExtensionAmount"/></td></tr>
            <tr><th>Toplam İskonto</th><td class="n"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount"/></td></tr>
            <xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal">
              <tr><th>Hesaplanan KDV (%<xsl:value-of select="format-number(cbc:Percent, '#.##0,##', 'tr')"/>)<xsl:for-each select="cac:TaxCategory/cbc:TaxExemptionReasonCode"> · İstisna <xsl:value-of select="concat(., ' ', ../cbc:TaxExemptionReason)"/></xsl:for-each></th>
                <td class="n"><xsl:apply-templates select="cbc:TaxAmount"/></td></tr>
            </xsl:for-each>
            <tr><th>Vergiler Dahil Toplam Tutar</th><td class="n"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"/></td></tr>
            <tr><th>Ödenecek Tutar</th><td class="n"><b><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:PayableAmount"/></b></td></tr>
          </table>
          <xsl:for-each select="cac:PaymentMeans">
            <p><xsl:for-each select="cbc:PaymentDueDate">Vade: <xsl:apply-templates select="."/><br/></xsl:for-each>IBAN: <xsl:value-of select="cac:PayeeFinancialAccount/cbc:ID"/></p>
          </xsl:for-each>
          <xsl:for-each select="cbc:Note"><p><xsl:value-of select="."/></p></xsl:for-each>
        </body>
      </html>
    </xsl:for-each>
  </xsl:template>

  <!-- Taraf: unvan ya da ad soyad, kimlik numaraları (VKN/TCKN, MERSİS…), vergi dairesi, adres, iletişim -->
  <xsl:template match="cac:Party">
    <b><xsl:value-of select="cac:PartyName/cbc:Name"/><xsl:if test="not(cac:PartyName)"><xsl:value-of select="concat(cac:Person/cbc:FirstName, ' ', cac:Person/cbc:FamilyName)"/></xsl:if></b><br/>
    <xsl:for-each select="cac:PartyIdentification/cbc:ID"><xsl:value-of select="concat(@schemeID, ': ', .)"/><br/></xsl:for-each>
    <xsl:for-each select="cac:PartyLegalEntity/cbc:CompanyID[. != '']">Vergi No: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:PartyTaxScheme/cac:TaxScheme/cbc:Name[. != '']">Vergi Dairesi: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:Person/cbc:NationalityID[. != '']">Uyruk: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:Person/cac:IdentityDocumentReference/cbc:ID[. != '']">Pasaport No: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:PostalAddress/*[normalize-space(.) != '']"><xsl:value-of select="normalize-space(.)"/><xsl:if test="position() != last()">, </xsl:if></xsl:for-each><br/>
    <xsl:for-each select="cac:Contact/cbc:Telephone[. != '']">Tel: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:Contact/cbc:ElectronicMail[. != '']">E-posta: <xsl:value-of select="."/><br/></xsl:for-each>
  </xsl:template>

  <!-- Tutar: 1234.5 → 1.234,50 TRY -->
  <xsl:template match="cbc:*[@currencyID]">
    <xsl:value-of select="format-number(., '#.##0,00', 'tr')"/>&#160;<xsl:value-of select="@currencyID"/>
  </xsl:template>

  <!-- Tarih: 2026-01-31 → 31.01.2026 -->
  <xsl:template match="cbc:IssueDate | cbc:PaymentDueDate">
    <xsl:value-of select="concat(substring(., 9, 2), '.', substring(., 6, 2), '.', substring(., 1, 4))"/>
  </xsl:template>
</xsl:stylesheet>
